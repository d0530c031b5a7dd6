using System.Buffers;
using System.Dynamic;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Briraria.Carma.Cryptography.Client
{
    public abstract partial class CarmaClientBase
    {
        protected string _url = string.Empty;
        protected string? _accessToken;

        /// <summary>
        /// Отправляет объект запроса и входные данные; поток с полем streamId уходит частями по
        /// StreamBufferSize байт, иначе целиком. Возвращает ответ и поток с выходными данными.
        /// </summary>
        private async Task<(JsonElement json, Stream output)> ExchangeAsync(object request, object? data, bool sync, CancellationToken token)
        {
            Stream? input = data as Stream ?? (data is byte[] bytes ? new MemoryStream(bytes) : null);
            var fields = request as IDictionary<string, object?>;
            if (fields == null || !fields.ContainsKey("streamId"))
            {
                return await PostAsync(request, data as byte[] ?? (input == null ? null : await ReadChunkAsync(input, int.MaxValue, sync, token).ConfigureAwait(false)), sync, token).ConfigureAwait(false);
            }

            int size = ((CarmaClient)this).StreamBufferSize;
            byte[] chunk = input == null ? Array.Empty<byte>() : await ReadChunkAsync(input, size, sync, token).ConfigureAwait(false);
            while (true)
            {
                byte[] next = input == null || chunk.Length < size ? Array.Empty<byte>() : await ReadChunkAsync(input, size, sync, token).ConfigureAwait(false);
                fields["streamFinalChunk"] = next.Length == 0;
                var answer = await PostAsync(request, chunk, sync, token).ConfigureAwait(false);
                if (next.Length == 0)
                    return answer;
                await answer.output.DisposeAsync().ConfigureAwait(false);
                fields["streamId"] = answer.json.GetProperty("streamId").GetInt64();
                chunk = next;
            }
        }

        private static async Task<byte[]> ReadChunkAsync(Stream input, int size, bool sync, CancellationToken token)
        {
            using var chunk = new MemoryStream();
            var buffer = new byte[Math.Min(size, 81920)];
            while (chunk.Length < size)
            {
                int count = (int)Math.Min(buffer.Length, size - chunk.Length);
                int read = sync ? input.Read(buffer, 0, count) : await input.ReadAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                if (read == 0)
                    break;
                chunk.Write(buffer, 0, read);
            }
            return chunk.ToArray();
        }

        /// <summary>
        /// Один POST: JSON запроса, '\n', входные байты. Ответ: JSON, '\n', выходные байты.
        /// </summary>
        private async Task<(JsonElement json, Stream output)> PostAsync(object request, byte[]? data, bool sync, CancellationToken token)
        {
            var body = new MemoryStream();
            JsonSerializer.Serialize(body, request);
            body.WriteByte((byte)'\n');
            if (data != null)
                body.Write(data, 0, data.Length);

            await using var carmaRequest = CarmaRequest.CarmaRequest.Create(_url, _accessToken);
            carmaRequest.Method = "POST";
            carmaRequest.Body = body.ToArray();
            using Stream response = sync ? carmaRequest.GetResponseStream(token) : await carmaRequest.GetResponseStreamAsync(token).ConfigureAwait(false);

            var head = new MemoryStream();
            var buffer = new byte[81920];
            int newLine = -1, read = 0;
            while (newLine < 0)
            {
                read = sync ? response.Read(buffer, 0, buffer.Length) : await response.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0)
                    throw new CarmaServiceException("Сервис КАРМА вернул неполный ответ");
                newLine = Array.IndexOf(buffer, (byte)'\n', 0, read);
                head.Write(buffer, 0, newLine < 0 ? read : newLine);
            }

            var json = JsonDocument.Parse(head.ToArray()).RootElement;
            var status = json.GetProperty("status").GetString() ?? string.Empty;
            if (status.StartsWith("NEEDCERT ", StringComparison.Ordinal))
                throw new NeedCertException(status.Substring(9));
            if (status != CarmaCryptoServiceContext.FunctionDoneResult)
                throw new CarmaServiceException(status.StartsWith("ERROR ", StringComparison.Ordinal) ? status.Substring(6) : status);

            long length = json.TryGetProperty("dataLength", out var dataLength) ? dataLength.GetInt64() : 0;
            return (json, new ResponseDataStream(response, length, buffer[(newLine + 1)..read]));
        }

        private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

        private JsonElement Json(object request, object? data)
        {
            var answer = Wait(ExchangeAsync(request, data, true, CancellationToken.None));
            answer.output.Dispose();
            return answer.json;
        }

        private async Task<JsonElement> JsonAsync(object request, object? data, CancellationToken token)
        {
            var answer = await ExchangeAsync(request, data, false, token).ConfigureAwait(false);
            await answer.output.DisposeAsync().ConfigureAwait(false);
            return answer.json;
        }

        private JsonElement JsonBytes(object request, object? data, out byte[] output)
        {
            var answer = Wait(ExchangeAsync(request, data, true, CancellationToken.None));
            output = ReadOutput(answer.output);
            return answer.json;
        }

        private static byte[] ReadOutput(Stream output)
        {
            using (output)
            using (var bytes = new MemoryStream())
            {
                output.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        internal JsonElement RequestJson(object request) => Json(request, null);

        internal Task<JsonElement> RequestJson(CarmaClientBase client, object request, CancellationToken token) => client.RequestJsonAsync(request, token);

        internal Task<JsonElement> RequestJsonAsync(object request, CancellationToken token = default) => JsonAsync(request, null, token);

        internal JsonElement RequestJsonBin(object request, byte[] data) => Json(request, data);

        internal Task<JsonElement> RequestJsonBinAsync(object request, object? data, CancellationToken token = default) => JsonAsync(request, data, token);

        internal Task<JsonElement> RequestJsonStreamAsync(object request, Stream data, CancellationToken token = default) => JsonAsync(request, data, token);

        internal JsonElement RequestJsonBinStreamOutputData(object request, Stream? data) => Json(request, data);

        internal Task<JsonElement> RequestJsonBinStreamOutputDataAsync(object request, Stream? data, CancellationToken token = default) => JsonAsync(request, data, token);

        internal JsonElement RequestJsonBinStreamOutputData(object request, Stream? data, ref byte[] output) => JsonBytes(request, data, out output);

        internal JsonElement RequestJsonBinOutputData(object request, byte[] data, out byte[] output) => JsonBytes(request, data, out output);

        internal async Task<byte[]> RequestJsonBinOutputDataAsync(object request, byte[] data, CancellationToken token = default)
        {
            var answer = await ExchangeAsync(request, data, false, token).ConfigureAwait(false);
            return ReadOutput(answer.output);
        }

        internal JsonElement RequestJsonStreamOutputStream(object request, Stream? data, out Stream output)
        {
            var answer = Wait(ExchangeAsync(request, data, true, CancellationToken.None));
            output = answer.output;
            return answer.json;
        }

        internal async Task<Stream> RequestJsonStreamOutputStreamAsync(object request, Stream? data, CancellationToken token = default)
        {
            return (await ExchangeAsync(request, data, false, token).ConfigureAwait(false)).output;
        }

        internal static Task<T> ExecuteRequestAsync<T>(Func<Task<T>> request) => request();
    }
}
