using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Net.Http;

using System.Dynamic;
using Encoding = System.Text.Encoding;


using Briraria.Carma.Cryptography.Client.Helpers;
using System.Threading.Tasks.Sources;


namespace Briraria.Carma.Cryptography.Client
{
    /// <summary>
    ///  Class Client for CarmaClient
    /// </summary>
    public partial class CarmaClient
         : CarmaClientBase {


        /// <summary>
        /// Perform a decryption request based on encData and a shared secret
        /// </summary>
        /// <param name="encData"></param> Encrypted data provided with id
        /// <param name="secret"></param> Shared secret key used to encrypt the provided data
        /// <returns></returns>
        public async Task<Stream> DecryptSimpleAsync(byte[] encData, byte[] secret) {
            return await DecryptSimpleAsync(encData, secret, CancellationToken.None);
        }

        public async Task<Stream> DecryptSimpleAsync(byte[] encData, byte[] secret, CancellationToken token) {

            /// Assure arguments existence
            CryptoGuardsHelper.RequireBytes(encData, nameof(encData));
            CryptoGuardsHelper.RequireSecret256(secret, nameof(secret));

            /// Get request object
            dynamic request = GetRequestObj(caMode.mode_decryptsimple, false);

            /// Additional parameters -> shared secret;
            (request as IDictionary<string, dynamic>).Add("params", secret);

            /// Execute request - encData -> byte array
            Stream stream = new MemoryStream(await RequestJsonBinOutputDataAsync(request, encData, token).ConfigureAwait(false));

            /// Stream ready for additional deserialization on caller.
            return stream;
        }

        public async Task<Stream> MultiEncryptDataToStreamAsync(
                            string? senderCertId,
                            string[] recipientsCertIds,
                            Stream data) {
            return await MultiEncryptDataToStreamAsync(senderCertId, recipientsCertIds, data, CancellationToken.None);

        }

        public async Task<Stream> MultiEncryptDataToStreamAsync(
                            string? senderCertId,
                            string[] recipientsCertIds,
                            Stream data,
                            CancellationToken token) {

            /// Requested mode of operation is multiple recipient stream encryption
            dynamic request = GetRequestObjStream(caMode.mode_streammultyenc);

            // Sender can be null
            request.senderCertId = senderCertId;

            // Always multiple recipients (at least one)
            request.recipientCertId = string.Join(";", recipientsCertIds);

            return await RequestJsonStreamOutputStreamAsync(request, data, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Perform a decryption request based on a certificate identifier and a secret - encoded data coupling
        /// </summary>
        /// <param name="dataStream"></param>Stream with a crypto container ready for decryption
        /// <param name="secret"></param> Shared secret key used to encrypt the provided data
        /// <returns></returns> Stream with requested results 
        public async Task<Stream> DecryptStreamAsync(Stream dataStream, byte[] secret) {

            return await DecryptStreamAsync(dataStream, secret, CancellationToken.None);
        }

        public async Task<Stream> DecryptStreamAsync(Stream dataStream, byte[] secret, CancellationToken token) {

            return await DecryptStreamSimpleAsync(dataStream, secret, token).ConfigureAwait(false);
        }
    }
}
