/*
 * Sends signing-service requests and unpacks one property of each JSON reply. Both methods build a
 * request with GetRequestObj, send it through RequestJsonBinStreamOutputDataAsync, and deserialize
 * one reply property. The first streams raw data and returns strings from "certificates"; the
 * second puts the signature and optional data inside the request and returns SignInfo entries from
 * "result".
 */
using System;
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Carma.Cryptography.Client
{
    public partial class CarmaClient : CarmaClientBase
    {

        public async Task<string[]?> SignDataBinStreamOutput(Stream streamData, CancellationToken token = default)
        {
            dynamic requestObj = GetRequestObj(caMode.mode_getreciplist, false);
            dynamic? response = await RequestJsonBinStreamOutputDataAsync(requestObj, streamData, token).ConfigureAwait(false);
            // GetProperty throws KeyNotFoundException if the reply has no "certificates" member.
            return JsonSerializer.Deserialize<string[]>(response.GetProperty("certificates").GetRawText());
        }

        public async Task<SignInfo[]?> DecodeMultiformDataCMS(byte[] signature, Stream? data = null, CancellationToken token = default)
        {

            // A null data stream leaves data null; otherwise the whole stream is read into memory
            // and Base64-encoded.
            var mul_sign = new
            {
                signatures = signature,
                data = data == null ? null : Convert.ToBase64String(await Helpers.DataStreamHelper.ReadAllBytesAsync(data))
            };

            dynamic requestObj = GetRequestObj(caMode.mode_decode, false);
            requestObj.mul_sign = mul_sign;

            // The stream argument is null because the payload already travels inside
            // requestObj.mul_sign.
            JsonElement buffer = await RequestJsonBinStreamOutputDataAsync(requestObj, null, token).ConfigureAwait(false);
            
            return JsonSerializer.Deserialize<SignInfo[]>(buffer.GetProperty("result").GetRawText());
        }
    }
}
