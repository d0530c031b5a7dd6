/*
 * Wraps service calls that inspect, verify, unwrap, hash and encrypt CMS signatures and data. Each
 * request is a dynamic object from GetRequestObjStream. Its isAttached flag tells whether the
 * stream itself holds the signature or a detached signature travels Base64 in sendSignData. The
 * request and the stream go to one of the RequestJson transport methods, and a named JSON property
 * of the reply is mapped into SignInfo or VerifyResult. The byte[] and filename overloads wrap
 * their input in a MemoryStream or FileStream and defer to the Stream overloads. Byte results are
 * read back with DataStreamHelper.ReadAllBytes.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.Helpers;
using System.Security.Cryptography.X509Certificates;
using Microsoft.CSharp.RuntimeBinder;
using Briraria.Carma.Cryptography.Client.Converters;
using System.Text.Json;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {

        #region GetSignInfo

        public SignInfo[] GetSignInfo(Stream data, byte[] signature = null)
        {
            dynamic dynObj = GetRequestObjStream(caMode.mode_streamsigninfo);

            // A null or empty signature means the stream is an attached signature. For example,
            // new byte[0] sets isAttached true and sends no sendSignData.
            if (signature != null && signature.Length > 0)
            {
                dynObj.sendSignData = Convert.ToBase64String(signature);
                dynObj.isAttached = false;
                
            }
            else
                dynObj.isAttached = true;

            dynamic response = this.RequestJsonBinStreamOutputData(dynObj, data);

            object[] signInfos = JsonSerializer.Deserialize<object[]>(response.GetProperty("signInfo").GetRawText());

            // Each element of the signInfo array arrives as a JsonElement and is flattened with
            // ToDictionaryRecursive before SignInfo.ParseDictionary.
            return signInfos.Select(p => SignInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }


        public async Task<SignInfo[]> GetSignInfoAsync(Stream data, byte[] signature = null, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
        {
            dynamic dynObj = GetRequestObjStream(caMode.mode_streamsigninfo);

            if (signature != null && signature.Length > 0)
            {
                dynObj.sendSignData = Convert.ToBase64String(signature);
                dynObj.isAttached = false;

            }
            else
                dynObj.isAttached = true;

            var response = await this.RequestJsonBinStreamOutputDataAsync(dynObj, data, token);

            var json = response.GetProperty("signInfo").GetRawText();

            object[] signInfos = JsonSerializer.Deserialize<object[]>(json);

            return signInfos.Select(p => SignInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }


        #endregion


        #region Verify

        public VerifyResult Verify(byte[] attachedSignature)
        {

            using (var memstream = new MemoryStream(attachedSignature))
            {
                return this.Verify(memstream);
            }

        }

        public VerifyResult Verify(Stream attachedSignature)
        {
            // Passing a null signature routes to the attached-signature branch of Verify(Stream,
            // byte[]).
            return this.Verify(attachedSignature, (byte[])null);
        }

        public VerifyResult Verify(byte[] data, byte[] signature)
        {

            using (var memstream = new MemoryStream(data))
            {
                
                return this.Verify(memstream, signature);

            }
        }

        public VerifyResult Verify(Stream data, byte[] signature)
        {
            dynamic dynObj = GetRequestObjStream(caMode.mode_streamverify);
            // Here sendSignData is set for any non-null signature. An empty array therefore sends
            // an empty Base64 string while isAttached still becomes true, unlike GetSignInfo,
            // which skips both.
            if (signature != null)
                dynObj.sendSignData = Convert.ToBase64String(signature);

            dynObj.isAttached = (signature == null || signature.Length == 0);
            // needExtraction stays false for plain verification. GetSignedDataStream sets it true,
            // with the convert mode, to get the signed content back.
            dynObj.needExtraction = false;

            dynamic response = RequestJsonBinStreamOutputData(dynObj, data);

            return VerifyResult.ParseDictionary(((JsonElement)response.GetProperty("verifyResult")).ToDictionaryRecursive());
        }

        #endregion

        #region GetSignedData from attached signature stream

        public byte[] GetSignedData(byte[] attachedSignature)
        {
            using (var memstream = new MemoryStream(attachedSignature))
            {
                return this.GetSignedData(memstream);
            }
        }

        public byte[] GetSignedData(Stream attachedSignature)
        {

            var ret = GetSignedDataStream(attachedSignature);

            // The returned stream is read to its end into a byte array.
            return Helpers.DataStreamHelper.ReadAllBytes(ret);
        }

        public Stream GetSignedDataStream(Stream attachedSignature)
        {

            dynamic request = GetRequestObjStream(caMode.mode_streamconvertsigntype);

            request.isAttached = true;
            request.needExtraction = true;

            Stream ret = null;

            // ret is null until the out parameter of the transport call assigns it.
            RequestJsonStreamOutputStream(request, attachedSignature, out ret);

            return ret;
        }

        #endregion

        #region Hash

        public byte[] Hash(Stream data, string certId, string hashAlg = null)
        {
            dynamic request = GetRequestObjStream(caMode.mode_streamhash);

            // hashAlg takes precedence over certId. Hash(data, "id", "alg") sends only hashAlg,
            // Hash(data, "id") sends only senderCertId, and passing both as empty sends neither.
            if (!String.IsNullOrEmpty(certId) && String.IsNullOrEmpty(hashAlg))
                request.senderCertId = certId;

            if (!String.IsNullOrEmpty(hashAlg))
                request.hashAlg = hashAlg;

            // This one-byte array is passed by ref, and whatever array the call leaves in ret is
            // what the method returns.
            byte[] ret = new byte[1];

            this.RequestJsonBinStreamOutputData(request, data, ref ret);

            return ret;

        }
        public byte[] Hash(byte[] data, string certId, string hashAlg = null)
        {
            using (var memstream = new MemoryStream(data))
            {
                return this.Hash(memstream, certId, hashAlg);
            }
        }

        #endregion


        #region Encrypt

        public byte[] Encrypt(Stream data, string senderCertId, string[] recipientsCertIds)
        {

            var ret = EncryptStream(data, senderCertId, recipientsCertIds);

            return Helpers.DataStreamHelper.ReadAllBytes(ret);
        }

        public byte[] Encrypt(string dataFilename, string senderCertId, string[] recipientsCertIds)
        {
            // The using declaration keeps the file open until the method returns, which is after
            // ReadAllBytes has consumed the encrypted result.
            using var fs = new FileStream(dataFilename, FileMode.Open, FileAccess.Read);

            var ret = EncryptStream(fs, senderCertId, recipientsCertIds);

            return Helpers.DataStreamHelper.ReadAllBytes(ret);
        }

        public Stream EncryptStream(string dataFilename, string senderCertId, string[] recipientsCertIds)
        {
            using var fs = new FileStream(dataFilename, FileMode.Open, FileAccess.Read);

            return EncryptStream(fs, senderCertId, recipientsCertIds);
        }

        #endregion

    }
}
