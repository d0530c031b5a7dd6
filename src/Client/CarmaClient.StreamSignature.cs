using System;
using System.Dynamic;
using System.Net.Http;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        /// <summary>
        /// Create a non-attached PKCS#7/CMS signature 
        /// </summary>
        /// <param name="certId">certificate identifier</param>
        /// <param name="attrCert">optional attribute certificate (null, if omitted)</param>
        /// <param name="data">data to be signed</param>
        /// <param name="token">An optional token to cancel the async request.</param>
        /// <returns>Detached PKCS#7/CMS signature</returns>
        public async Task<Stream> RequestStreamSignatureAsync(string certId, byte[] attrCert, Stream data, CancellationToken token)
        {
            // create stream signing mode request
            dynamic request = GetRequestObjStream(caMode.mode_streamsign);
            // other parameters
            request.certInclude = CertInclude.FullChain;
            request.isAttached = false;
            request.senderCertId = certId;
            request.attrCert = attrCert == null ? null : Convert.ToBase64String(attrCert);
            return await RequestJsonStreamOutputStreamAsync(request, data, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Verify a non-attached PKCS#7/CMS signature 
        /// </summary>
        /// <param name="certId">certificate identifier</param>
        /// <param name="signature">Detached PKCS #7/CMS signature</param>
        /// <param name="hashAlg">HashAlg of the Signature or null (auto-detect)</param>
        /// <param name="data">data to be verified</param>
        /// <param name="token">An optional token to cancel the async request.</param>
        /// <returns>Task containing a VerifyResult</returns>
        public async Task<VerifyResult> VerifyStreamSignatureAsync(string certId,
                                                                        byte[] signature,
                                                                        string hashAlg,
                                                                        Stream data,
                                                                        CancellationToken token)
        {
            // create verify stream signature request object
            dynamic request = GetRequestObjStream(caMode.mode_verifystreamsignature);
            // other parameters
            request.certInclude = CertInclude.FullChain;
            request.isAttached = false;
            request.hashAlg = hashAlg;
            request.senderCertId = certId;
            request.sendSignData = Convert.ToBase64String(signature);
            // request
            var response = await RequestJsonStreamAsync(request, data, token).ConfigureAwait(false);
            return VerifyResult.ParseDictionary(Converters.SJsonConverter.ToDictionaryRecursive((System.Text.Json.JsonElement)response.GetProperty("verifyResult")));
        }
    }
}
