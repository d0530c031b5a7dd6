/*
 * Encryption, decryption and raw sign/verify calls to the service. Stream variants build the
 * request with GetRequestObjStream and receive the service output as a stream from
 * RequestJsonStreamOutputStream or its async form. Byte-array and file overloads wrap their input
 * in a MemoryStream or FileStream and pass it to the stream-taking methods, and the decrypt
 * overloads read the result into bytes with DataStreamHelper. The raw sign and verify methods
 * shown here set isAttached to false.
 */
using Briraria.Carma.Cryptography.Client.Converters;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client.Helpers;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        #region Encrypt

        public byte[] Encrypt(byte[] data, string senderCertId, string[] recipientsCertIds)
        {
            // using var disposes the MemoryStream when the method returns, after the stream
            // overload has finished with it.
            using var stream = new MemoryStream(data);
            return Encrypt(stream, senderCertId, recipientsCertIds);
        }

        public Stream EncryptStream(Stream data, string senderCertId, string[] recipientsCertIds)
        {
            var req = GetRequestObjStream(caMode.mode_streammultyenc);

            req.senderCertId = senderCertId;
            // Recipients go as one semicolon-joined string, for example {"r1","r2"} becomes
            // "r1;r2"; the sender is sent in a separate field.
            req.recipientCertId = string.Join(";", recipientsCertIds);            
            Stream respStream = null;
            // The output stream comes back through the out parameter and is returned without being
            // disposed here.
            RequestJsonStreamOutputStream(req, data, out respStream) ;
            return respStream;
                
        }

        public async Task<Stream> EncryptStreamAsync(Stream data, string senderCertId, string[] recipientsCertIds, CancellationToken token = default)
        {
            var req = GetRequestObjStream(caMode.mode_streammultyenc);

            req.senderCertId = senderCertId;
            req.recipientCertId = string.Join(";", recipientsCertIds);

            return await RequestJsonStreamOutputStreamAsync(req, data, token).ConfigureAwait(false);
        }

        #endregion

        #region Decrypt
        
        public byte[] Decrypt(Stream data, string recipientCertId)
        {
            // The whole decrypted output is buffered in memory as a byte array.
            var result = DecryptStream(data, recipientCertId);
            return DataStreamHelper.ReadAllBytes(result);
        }

        public byte[] Decrypt(string fileName, string recipientCertId)
        {
            using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            return Decrypt(stream, recipientCertId);
        }
        /// <summary>
        /// Decrypt finishes and closes its read stream before WriteAllBytes overwrites the same
        /// file. If decryption throws, the write is never reached and the file is left unchanged.
        /// </summary>
        public void DecryptFileSelf(string fileName, string recipientCertId)
        {
            byte[] dec_data = Decrypt(fileName, recipientCertId);
            System.IO.File.WriteAllBytes(fileName, dec_data);
        }

        public byte[] Decrypt(byte[] data, string recipientCertId)
        {
            using var stream = new MemoryStream(data);
            return Decrypt(stream, recipientCertId);
        }

        public Stream DecryptStream(Stream data, string recipientCertId)
        {
            var req = GetRequestObjStream(caMode.mode_streamdecode);
            // Only the recipient ID is set; no sender field is sent for decryption.
            req.recipientCertId = recipientCertId;
            Stream respStream = null;
            RequestJsonStreamOutputStream(req, data, out respStream);
            return respStream;
        }

        public async Task<Stream> DecryptStreamAsync(Stream data, string recipientCertId, CancellationToken token = default)
        {
            var req = GetRequestObjStream(caMode.mode_streamdecode);
            req.recipientCertId = recipientCertId;
            return await RequestJsonStreamOutputStreamAsync(req, data, token).ConfigureAwait(false);
        }

        #endregion

        #region Sign/Verify

        #region Sign

        public byte[] SignRaw(byte[] data, string certId, string hashAlg = null)
        {
            var req = GetRequestObj(caMode.mode_SignRaw, false);
            req.isAttached = false;
            req.senderCertId = certId;
            // hashAlg is added only when non-empty; otherwise the field is left out of the
            // request.
            if (!string.IsNullOrEmpty(hashAlg))
                req.hashAlg = hashAlg;

            byte[] result;
            RequestJsonBinOutputData(req, data, out result);
            return result;
        }


        public byte[] SignHashRaw(byte[] hash, string certId)
        {
            var req = GetRequestObj(caMode.mode_SignHashRaw, false);
            req.isAttached = false;
            req.senderCertId = certId;

            // Unlike SignRaw, this call has no hashAlg option, because the payload is already the
            // hash.
            RequestJsonBinOutputData(req, hash, out byte[] result);
            return result;
        }

        #endregion

        #region Verify
        public VerifyResult VerifyRaw(byte[] data, byte[] signature, string certId, string hashAlg = null)
        {
            var req = GetRequestObj(caMode.mode_VerifyRaw, false);

            req.senderCertId = certId;

            // The signature travels as base64 in the JSON field sendSignData, while the data goes
            // as the binary payload. A null signature makes Convert.ToBase64String throw
            // ArgumentNullException.
            req.sendSignData = Convert.ToBase64String(signature);
            req.isAttached = false;

            if (!string.IsNullOrEmpty(hashAlg))
                req.hashAlg = hashAlg;

            var res = RequestJsonBin(req, data);

            // Only the verifyResult property of the response is parsed.
            return VerifyResult.ParseDictionary(((System.Text.Json.JsonElement)res.GetProperty("verifyResult"))
                .ToDictionaryRecursive());
        }

        public async Task<VerifyResult> VerifyRawAsync(Stream data, byte[] signature, string certId, string hashAlg = null, CancellationToken token = default)
        {
            // The async variant streams the data instead of sending a byte payload, using
            // GetRequestObjStream and RequestJsonStreamAsync.
            var req = GetRequestObjStream(caMode.mode_VerifyRaw);

            req.senderCertId = certId;

            req.sendSignData = Convert.ToBase64String(signature);
            req.isAttached = false;

            if (!string.IsNullOrEmpty(hashAlg))
                req.hashAlg = hashAlg;

            var res = await RequestJsonStreamAsync(req, data, token).ConfigureAwait(false);

            return VerifyResult.ParseDictionary(
                ((System.Text.Json.JsonElement)res.GetProperty("verifyResult"))
                .ToDictionaryRecursive());             
        }
        #endregion

        #endregion

        #region Select

        public string[] GetRecipientsList(string fileName)
        {
            // The whole file is read into memory and passed to the byte-array overload.
            var data = File.ReadAllBytes(fileName);
            return GetRecipientsList(data);
        }

        public async Task<string[]> GetRecipientsListAsync(string fileName, CancellationToken token = default)
        {
            // Unlike the synchronous overload, the file is streamed rather than read whole, and
            // FileShare.Read allows other readers meanwhile.
            using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);            
            return await GetRecipientsListAsync(stream, token).ConfigureAwait(false);
        }
        #endregion
    }
}
