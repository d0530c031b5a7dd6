using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

using Briraria.Carma.Cryptography.Client.Helpers;
using Briraria.Carma.Cryptography.Common;

using Microsoft.CSharp.RuntimeBinder;
using System.Threading.Tasks;



namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    /// Wrapper for Carmaserver
    /// </summary>
    public partial class CarmaClient : CarmaClientBase
    {

        #region Stream functions

        /// <summary>
        /// Encrypts a data stream.
        /// </summary>
        /// <param name="dataStream">The input/output data stream.</param>
        /// <param name="secret">The symmetric secret to encrypt the stream data with.</param>
        /// <returns>The encrypted stream.</returns>
        public Task<Stream> encryptStreamAsync(Stream dataStream, byte[] secret)
        {
            return encryptStreamAsync(dataStream, secret, CancellationToken.None);
        }

        /// <summary>
        /// Encrypts a data stream.
        /// </summary>
        /// <param name="dataStream">The input/output data stream.</param>
        /// <param name="secret">The symmetric secret to encrypt the stream data with.</param>
        /// <param name="token">A task cancellation token.</param>
        /// <returns>The encrypted stream.</returns>
        public async Task<Stream> encryptStreamAsync(Stream dataStream, byte[] secret, CancellationToken token)
        {
            CryptoGuardsHelper.RequireNotEmptyIfSeekableStream(dataStream, "dataStream");
            CryptoGuardsHelper.RequireSecret256(secret, "secret");

            dynamic request = GetRequestObj(caMode.mode_stream_encryptsimple, false);
            (request as IDictionary<string, object>).Add("params", secret);

            return await RequestJsonStreamOutputStreamAsync(request, dataStream, token).ConfigureAwait(continueOnCapturedContext: false);
        }


        /// <summary>
        /// Encrypts byte[] data.
        /// </summary>
        /// <param name="data">The input data to encrypt.</param>
        /// <param name="secret">The symmetric secret to encrypt the stream data with.</param>
        /// <returns>The encrypted stream.</returns>
        public Task<Stream> encryptStreamAsync(byte[] data, byte[] secret)
        {
            return encryptStreamAsync(data, secret, CancellationToken.None);
        }

        /// <summary>
        /// Encrypts byte[] data.
        /// </summary>
        /// <param name="data">The input data to encrypt.</param>
        /// <param name="secret">The symmetric secret to encrypt the stream data with.</param>
        /// <param name="token">A task cancellation token.</param>
        /// <returns>The encrypted stream.</returns>
        public async Task<Stream> encryptStreamAsync(byte[] data, byte[] secret, CancellationToken token)
        {
            CryptoGuardsHelper.RequireBytes(data, "data");
            CryptoGuardsHelper.RequireSecret256(secret, "secret");

            dynamic request = GetRequestObj(caMode.mode_encryptsimple, false);
            (request as IDictionary<string, object>).Add("params", secret);

            byte[] output = await RequestJsonBinOutputDataAsync(request, data, token).ConfigureAwait(continueOnCapturedContext: false);

            return new MemoryStream(output);
        }


        /// <summary>
        /// Gets the names stored under a store address.
        /// </summary>
        /// <param name="storeAddress">The store, public key and shard address to look up.</param>
        /// <param name="token">A task cancellation token.</param>
        /// <returns>The names found at the address.</returns>
        public async Task<string[]> namesFromAddressAsync(CarmaStoreNameAddress storeAddress, CancellationToken token)
        {
            return await EnumCertificatesAsync(storeAddress, token).ConfigureAwait(false);
        }

        #endregion

    }



}
