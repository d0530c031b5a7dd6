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
            var retobj = GetRequestObj(caMode.mode_getreciplist, false);
            
            var jresp = RequestJsonBin(retobj, encodedData);
            var resp = JsonSerializer.Deserialize<string[]>(jresp.GetProperty("certificates").GetRawText());
            return resp;
        }
        public async  Task<string[]> GetRecipientsListAsync(Stream streamData, CancellationToken token = default)
        {
            var retobj = GetRequestObj(caMode.mode_getreciplist, false);
            
            var jresp = await RequestJsonBinAsync(retobj, streamData, token: token);
            var resp = JsonSerializer.Deserialize<string[]>(jresp.GetProperty("certificates").GetRawText());
            return resp;
        }
        public  CertInfo[] SetCertWithPrivateKey(byte[] cert, string password)
        {
            var retobj = GetRequestObj(caMode.mode_setcertpk, false);
            if (!string.IsNullOrEmpty(password))
                (retobj as IDictionary<String, Object>).Add("params", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)));
            var jresp = RequestJsonBin(retobj, cert);
            object[] resp = JsonSerializer.Deserialize<object[]>(jresp.GetProperty("certInfos").GetRawText());
            var rstack = resp.Select(p => CertInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
            return rstack;
        }
        public  CertInfo[] SetCert2(byte[] cert)
        {
            var retobj = GetRequestObj(caMode.mode_setcert2, false);
            var jresp = RequestJsonBin(retobj, cert);
            object[] resp = JsonSerializer.Deserialize<object[]>(jresp.GetProperty("certInfos").GetRawText());
            var rstack = resp.Select(p => CertInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
            return rstack;
        }
        public async  Task<CertInfo[]> SetCert2Async(byte[] cert, CancellationToken token = default)
        {
            var retobj = GetRequestObj(caMode.mode_setcert2, false);
            var jresp = await RequestJsonBinAsync(retobj, cert, token);
            object[] resp = JsonSerializer.Deserialize<object[]>(jresp.GetProperty("certInfos").GetRawText());
            var rstack = resp.Select(p => CertInfo.ParseDictionary((p as JsonElement?).Value.ToDictionaryRecursive())).ToArray();
            return rstack;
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
            var retobj = GetRequestObj(caMode.mode_parseAttrCert, false);
            
            var jresp = RequestJsonBin(retobj, cert);
            var certinfo = AttrCertInfo.ParseDictionary(((JsonElement)jresp.GetProperty("attrCertInfo")).ToDictionaryRecursive());
            return certinfo;
        }
        public async  Task<AttrCertInfo> ParseAttrCertAsync(byte[] cert, CancellationToken token = default)
        {
            var retobj = GetRequestObj(caMode.mode_parseAttrCert, false);
            var jresp = await RequestJsonBinAsync(retobj, cert, token: token);
            var certinfo = AttrCertInfo.ParseDictionary((jresp.GetProperty("attrCertInfo") as JsonElement?).Value.ToDictionaryRecursive());
            return certinfo;
        }
    }
}
