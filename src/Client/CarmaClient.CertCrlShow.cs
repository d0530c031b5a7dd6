/*
 * Certificate and CRL requests on the service client. Each method builds a request with
 * GetRequestObj for a caMode and fills its fields. It sends the request with RequestJson, or with
 * RequestJsonBin when bytes go along as a binary payload. It then turns one named property of the
 * JSON response into a typed object through ToDictionaryRecursive and ParseDictionary. The show
 * and import calls ignore the response. The file and byte-array ShowSign overloads open a stream
 * and forward it to a stream-taking ShowSign.
 */
namespace Briraria.Carma.Cryptography.Client
{
    using System;
    using System.Threading.Tasks;
    using System.Threading;
    using System.Text.Json;
    using System.Linq;
    using System.IO;
    using Briraria.Carma.Cryptography.Client.Converters;

    /// <summary>
    /// Cryptography carma client
    /// </summary>
    public partial class CarmaClient : CarmaClientBase 
    {
        /// <summary>
        /// Gets the cert attribute information.
        /// </summary>
        /// <param name="certId">The cert identifier.</param>
        /// <param name="checkValidity">if set to <c>true</c> [check validity].</param>
        /// <returns></returns>
        public AttrCertInfo GetCertAttrInfo(string certId, bool checkValidity = true)
        {
            // senderCertId carries the queried certificate, and needExtraction carries the
            // checkValidity flag.
            var requestObj = GetRequestObj(caMode.mode_getAttrCertInfo);
            requestObj.senderCertId = certId;
            requestObj.needExtraction = checkValidity;
            dynamic responseObj = RequestJson(requestObj);
            return AttrCertInfo.ParseDictionary(((JsonElement)responseObj.GetProperty("attrCertInfo")).ToDictionaryRecursive());
        }

        /// <summary>
        /// Parses the cert default dn format.
        /// </summary>
        /// <param name="cert">The cert.</param>
        /// <returns>CertInfo[].</returns>
        public CertInfo[] ParseCertDefaultDnFormat(byte[] cert)
        {
            // This only fixes the mode; the request and parsing path is shared with
            // CallParseCertSelectedModeAsync.
            return CallParseCertSelectedMode(cert, caMode.mode_parseCertDefaultDnFormat);
        }
        
        /// <summary>
        /// Calls the parse cert selected mode.
        /// </summary>
        /// <param name="cert">The cert.</param>
        /// <param name="mode">The mode.</param>
        /// <returns>CertInfo[].</returns>
        private CertInfo[] CallParseCertSelectedMode(byte[] cert, caMode mode)
        {
            var requestObj = GetRequestObj(mode);
            // The certificate bytes travel as the binary payload beside the JSON request, not as a
            // JSON field.
            dynamic responseObj = RequestJsonBin(requestObj, cert);

            // certInfos is rewritten to raw JSON and deserialized as object[], whose elements
            // System.Text.Json produces as JsonElement. That is why each element can be cast and
            // converted to a dictionary for CertInfo.ParseDictionary, giving one CertInfo per
            // array element in response order.
            return ((object[])JsonSerializer.Deserialize<object[]>(responseObj.GetProperty("certInfos").GetRawText())).Select(p => CertInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }

        /// <summary>
        /// Calls the parse cert selected mode asynchronous.
        /// </summary>
        /// <param name="cert">The cert.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="token">The token.</param>
        /// <returns>Task&lt;CertInfo[]>.</returns>
        public async Task<CertInfo[]> CallParseCertSelectedModeAsync(byte[] cert, caMode mode, CancellationToken token = default)
        {
            // This matches the private synchronous path, but it is public, takes any mode, and
            // passes the token to the request.
            var requestObj = GetRequestObj(mode);
            dynamic responseObj = await RequestJsonBinAsync(requestObj, cert,token);

            return ((object[])JsonSerializer.Deserialize<object[]>(responseObj.GetProperty("certInfos").GetRawText())).Select(p => CertInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }

        /// <summary>
        /// Parses the crl.
        /// </summary>
        /// <param name="crl">The CRL.</param>
        /// <returns>CrlInfo.</returns>
        public CrlInfo ParseCrl(byte[] crl)
        {
            var requestObj = GetRequestObj(caMode.mode_parsecrl);
            // The CRL bytes are sent as the payload, and only the crlInfo property is parsed.
            dynamic responseObj = RequestJsonBin(requestObj, crl);
            return CrlInfo.ParseDictionary(((JsonElement)responseObj.GetProperty("crlInfo")).ToDictionaryRecursive());
        }

        /// <summary>
        /// Gets the cert.
        /// </summary>
        /// <param name="certId">The cert identifier.</param>
        /// <returns>System.Byte[].</returns>
        public byte[] GetCert(string certId)
        {
            var requestObj = GetRequestObj(caMode.mode_getcert);
            requestObj.senderCertId = certId;
            dynamic responseObj = RequestJson(requestObj);
            // fileData holds the certificate as base64; Convert.FromBase64String throws
            // FormatException if the text is not valid base64.
            return Convert.FromBase64String(responseObj.GetProperty("fileData").GetString()); 
        }

        /// <summary>
        /// Imports the specified zip.
        /// </summary>
        /// <param name="zip">The zip.</param>
        public void Import(byte[] zip)
        {
            dynamic request = GetRequestObj(caMode.mode_import);
            // The zip bytes are sent unchanged and the response is discarded, so a normal return
            // only means that nothing threw.
            RequestJsonBin(request, zip);
        }

        public void ShowCert2(string certId)
        {
            var requestObj = GetRequestObj(caMode.mode_showcert);
            requestObj.senderCertId = certId;

            // The response is not read; the call only triggers the service action.
            RequestJson(requestObj);
        }
        public void ShowSign(string dataFilename, string signatureFilename)
        {
            // Both names are checked before any file is opened. An empty signature name means no
            // signature, and null is passed on instead.
            if(!string.IsNullOrEmpty(dataFilename) && !System.IO.File.Exists(dataFilename)) 
                throw new System.IO.FileNotFoundException(dataFilename);
            if(!string.IsNullOrEmpty(signatureFilename) && !System.IO.File.Exists(signatureFilename))
                throw new System.IO.FileNotFoundException(signatureFilename);
            byte[] signature = string.IsNullOrEmpty(signatureFilename) ? null : System.IO.File.ReadAllBytes(signatureFilename);
            // FileShare.Read lets other readers open the file while the request runs, and the
            // using block closes it after the stream overload returns.
            using(System.IO.Stream stream = 
                  new System.IO.FileStream(dataFilename, System.IO.FileMode.Open, FileAccess.Read,System.IO.FileShare.Read))
            {
                ShowSign(stream, signature);
            }
        }
        public void ShowSign(byte[] data, byte[] signature)
        {
            // The bytes are wrapped in a MemoryStream so that both overloads go through the same
            // stream path.
            using(System.IO.Stream stream = new System.IO.MemoryStream(data))
            {
                ShowSign(stream, signature);
            }
        }
    }
}
