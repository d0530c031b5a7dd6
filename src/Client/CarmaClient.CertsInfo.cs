/*
 * Async lookup of several certificates in one mode_getcertinfo2multy request, which parses each
 * returned entry into a CertInfo. Entries whose conversion or parsing throws
 * InvalidOperationException or NeedCertException are dropped, so the result can be shorter than
 * the input and follows the response order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.Text.Json;
using Briraria.Carma.Cryptography.Client.Converters;
using System.Xml.Serialization;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {
        public async Task<CertInfo[]> GetCertsInfoAsync(string[] certIds, bool checkValidity, CancellationToken token)
        {
            dynamic request = GetRequestObj(caMode.mode_getcertinfo2multy);
            // The IDs are sent as one semicolon-joined string; for example, {"a","b"} becomes
            // "a;b".
            request.senderCertId = string.Join(";", certIds);
            request.needExtraction = checkValidity;

            // ConfigureAwait(false) lets the parsing loop continue without returning to the
            // caller's synchronization context.
            var response = await RequestJsonAsync(request, token).ConfigureAwait(false);
            object[] certInfosElements = JsonSerializer.Deserialize<object[]>(response.GetProperty("certInfos").GetRawText());
            var certInfos = new List<CertInfo>();
            foreach(var certInfoElement in certInfosElements)
            {
                try
                {
                    var infoDictionary = SJsonConverter.ToDictionaryRecursive((JsonElement)certInfoElement);
                    var certInfo = CertInfo.ParseDictionary(infoDictionary);
                    certInfos.Add(certInfo);
                }
                catch (InvalidOperationException) { } //расшифровка падает иногда с ошибкой, но всю информацию мы все равно собираем - доберем таким образом
                catch (NeedCertException) { }
            }
            return certInfos.ToArray();
        }
    }
}
