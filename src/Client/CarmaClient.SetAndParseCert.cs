/*
 * Sends certificate material to the service and turns its JSON replies into typed results:
 * recipient id lists, CertInfo arrays and an AttrCertInfo. Each method builds a request for one
 * caMode with GetRequestObj and sends the bytes or stream through RequestJsonBin or
 * RequestJsonBinAsync. It then reads one named property of the reply. Sync and async members
 * mirror each other and differ only in the transport call. ParseCert and ParseCertAsync instead
 * delegate to the CallParseCertSelectedMode helpers with mode_parsecert.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Briraria.Carma.Cryptography;
using Briraria.Carma.Cryptography.Client.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        public  string[] GetRecipientsList(byte[] encodedData)
        {
            var request = GetRequestObj(caMode.mode_getreciplist, false);
            
            var jresp = RequestJsonBin(request, encodedData);
            // The "certificates" property is re-serialized with GetRawText and deserialized as a
            // string array. A JSON null there yields null rather than an empty array.
            return JsonSerializer.Deserialize<string[]>(jresp.GetProperty("certificates").GetRawText());
        }
        public async  Task<string[]> GetRecipientsListAsync(Stream streamData, CancellationToken token = default)
        {
            var request = GetRequestObj(caMode.mode_getreciplist, false);
            
            // Same mode and reply handling as GetRecipientsList, but the encoded data is read from
            // a stream and the call can be cancelled.
            var jresp = await RequestJsonBinAsync(request, streamData, token: token);
            return JsonSerializer.Deserialize<string[]>(jresp.GetProperty("certificates").GetRawText());
        }
        public  CertInfo[] SetCertWithPrivateKey(byte[] cert, string password)
        {
            var request = GetRequestObj(caMode.mode_setcertpk, false);
            // The password travels under "params" as Base64 of its UTF-8 bytes, so "abc" becomes
            // "YWJj". A null or empty password adds no params entry at all.
            if (!string.IsNullOrEmpty(password))
                (request as IDictionary<String, Object>).Add("params", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)));
            var jresp = RequestJsonBin(request, cert);
            // Deserializing to object[] leaves each element as a boxed JsonElement. That is why
            // the lambda casts it before ToDictionaryRecursive flattens it for
            // CertInfo.ParseDictionary.
            object[] resp = JsonSerializer.Deserialize<object[]>(jresp.GetProperty("certInfos").GetRawText());
            return resp.Select(p => CertInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }
        public  CertInfo[] SetCert2(byte[] cert)
        {
            // The reply has the same certInfos array shape as in SetCertWithPrivateKey, but this
            // request uses mode_setcert2 and never carries a password parameter.
            var request = GetRequestObj(caMode.mode_setcert2, false);
            var jresp = RequestJsonBin(request, cert);
            object[] resp = JsonSerializer.Deserialize<object[]>(jresp.GetProperty("certInfos").GetRawText());
            return resp.Select(p => CertInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }
        public async  Task<CertInfo[]> SetCert2Async(byte[] cert, CancellationToken token = default)
        {
            var request = GetRequestObj(caMode.mode_setcert2, false);
            var jresp = await RequestJsonBinAsync(request, cert, token);
            object[] resp = JsonSerializer.Deserialize<object[]>(jresp.GetProperty("certInfos").GetRawText());
            return resp.Select(p => CertInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }
        public  CertInfo[] ParseCert(byte[] cert)
        {
            return CallParseCertSelectedMode(cert, caMode.mode_parsecert);
        }
        public async  Task<CertInfo[]> ParseCertAsync(byte[] cert, CancellationToken token = default)
        {
            return await CallParseCertSelectedModeAsync(cert, caMode.mode_parsecert, token).ConfigureAwait(false);
        }
        public  AttrCertInfo ParseAttrCert(byte[] cert)
        {
            var request = GetRequestObj(caMode.mode_parseAttrCert, false);
            
            var jresp = RequestJsonBin(request, cert);
            // attrCertInfo is a single object rather than an array, so it is converted directly
            // without a Select.
            return AttrCertInfo.ParseDictionary(((JsonElement)jresp.GetProperty("attrCertInfo")).ToDictionaryRecursive());
        }
        public async  Task<AttrCertInfo> ParseAttrCertAsync(byte[] cert, CancellationToken token = default)
        {
            var request = GetRequestObj(caMode.mode_parseAttrCert, false);
            var jresp = await RequestJsonBinAsync(request, cert, token: token);
            return AttrCertInfo.ParseDictionary(((JsonElement)jresp.GetProperty("attrCertInfo")).ToDictionaryRecursive());
        }
    }
}
