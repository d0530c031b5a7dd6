/*
 * Sends certificate bytes or signature data to a remote service and turns the JSON replies into
 * attribute-certificate and signer-info objects. Each method builds a mode request, posts it with
 * a binary or streamed body, and converts one named JSON property into typed results.
 */
using Briraria.Carma.Cryptography.Client.Converters;
using System.Net.Http.Headers;
using System.Text.Json;
namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        public async Task<AttrCertInfo> ParseAttrCerts(byte[] cert, CancellationToken token)
        {
            var jsonObj = GetRequestObj(caMode.mode_parseAttrCert, false);
            var response = await RequestJsonBinAsync(jsonObj, cert, token).ConfigureAwait(false);
            var jsonData = (JsonElement)response.GetProperty("attrCertInfo");
            return AttrCertInfo.ParseDictionary(jsonData.ToDictionaryRecursive());
        }

        public async Task<SignInfo[]> RetrieveInfo(byte[] signature, Stream data, CancellationToken token)
        {
            var jsonObj = GetRequestObjStream(caMode.mode_streamsigninfo);
            // A null or empty signature marks the request as attached; otherwise the signature
            // travels base64-encoded as detached.
            if(signature == null || signature.Length == 0)
                jsonObj.isAttached = true;
            else
            {
                jsonObj.sendSignData = Convert.ToBase64String(signature);
                jsonObj.isAttached = false;
            }
            var response = await RequestJsonBinStreamOutputDataAsync(jsonObj, data, token).ConfigureAwait(false);
            // Each array element deserializes as a boxed JsonElement, which the cast below relies
            // on.
            object[] signInfos = JsonSerializer.Deserialize<object[]>(response.GetProperty("signInfo").GetRawText());
            return signInfos.Select(p => SignInfo.ParseDictionary(((JsonElement)p).ToDictionaryRecursive())).ToArray();
        }
    }
}
