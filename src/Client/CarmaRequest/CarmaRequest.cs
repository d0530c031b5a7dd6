/*
 * Sends one request to the service URL and returns the response body as a stream. All instances
 * share one static HttpClient whose own timeout is disabled, so only the token passed to
 * GetResponseStream or GetResponseStreamAsync limits a call. The caller sets Method and Body
 * before asking for the stream. Disposing the request releases the stored response, so that should
 * happen after the caller has finished with the stream.
 */
using System.Net.Http.Headers;

namespace Briraria.Carma.Cryptography.Client.CarmaRequest
{
    /// <summary>
    /// Один HTTP-запрос к сервису КАРМА через общий для всех запросов HttpClient.
    /// </summary>
    public sealed class CarmaRequest : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// One instance serves every request so its connections are reused; InfiniteTimeSpan leaves
        /// time limits to cancellation tokens.
        /// </summary>
        private static readonly HttpClient SharedClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string _url;
        private readonly string? _accessToken;
        private HttpResponseMessage? _response;

        /// <summary>HTTP-метод: POST для операций, GET для запроса версии.</summary>
        public string Method { get; set; } = "POST";

        /// <summary>Тело запроса (для POST).</summary>
        public byte[]? Body { get; set; }

        private CarmaRequest(string url, string? accessToken)
        {
            _url = url;
            _accessToken = accessToken;
        }

        public static CarmaRequest Create(string url, string? accessToken) => new CarmaRequest(url, accessToken);

        /// <summary>
        /// A null or empty token leaves out the Authorization header, and content is attached only
        /// when Body is set, so the GET from CheckVersionAsync has none.
        /// </summary>
        private HttpRequestMessage CreateMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(Method), _url);
            if (!string.IsNullOrEmpty(_accessToken))
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            if (Body != null)
                message.Content = new ByteArrayContent(Body);
            return message;
        }

        public Stream GetResponseStream(CancellationToken token)
        {
            // ResponseHeadersRead returns once headers arrive, so the body is read from the
            // network as the caller reads; a non-success status throws HttpRequestException before
            // any stream is returned.
            _response = SharedClient.Send(CreateMessage(), HttpCompletionOption.ResponseHeadersRead, token);
            _response.EnsureSuccessStatusCode();
            return _response.Content.ReadAsStream(token);
        }

        public async Task<Stream> GetResponseStreamAsync(CancellationToken token)
        {
            _response = await SharedClient.SendAsync(CreateMessage(), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            _response.EnsureSuccessStatusCode();
            return await _response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposing the response also closes the stream obtained from its content.
        /// </summary>
        public void Dispose() => _response?.Dispose();

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
