using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Elledex.Module.Helpers {
    /// <summary>
    /// HTTP client of the Lexware Office public API (JSON, bearer API key). Requests that hit the
    /// rate limit (HTTP 429) or a temporary server error are repeated after a pause; each repeat is
    /// reported through onRetry (attempt, pause in seconds).
    /// </summary>
    public sealed class LexwareApiClient {
        public const string BaseUrl = "https://api.lexware.io/v1/";
        private const int MaxAttempts = 5;

        private static HttpClient Http = NewHttp(null);

        /// <summary>Hands in the HTTP handler all clients send through (null: the framework's own).</summary>
        public static HttpMessageHandler Handler { set => Http = NewHttp(value); }

        private static HttpClient NewHttp(HttpMessageHandler handler) =>
            new(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(100) };

        internal static readonly JsonSerializerOptions JsonOptions = new() {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly string _apiKey;
        private readonly Action<int, int> _onRetry;

        public LexwareApiClient(string apiKey, Action<int, int> onRetry = null) {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("Es ist kein Lexware-API-Schlüssel hinterlegt.", nameof(apiKey));
            _apiKey = apiKey.Trim();
            _onRetry = onRetry;
        }

        /// <summary>Prices and quantities are sent with two decimals, rounded half away from zero.</summary>
        public static decimal RoundPrice(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>GET of a resource; null when Lexware answers 404.</summary>
        public async Task<T> GetAsync<T>(string relativeUrl) {
            using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, BaseUrl + relativeUrl)).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return default;
            return await ReadAsync<T>(response).ConfigureAwait(false);
        }

        /// <summary>POST of a JSON body; returns the deserialized reply.</summary>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(string relativeUrl, TRequest body) {
            var json = JsonSerializer.Serialize(body, JsonOptions);
            using var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, BaseUrl + relativeUrl) {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            }).ConfigureAwait(false);
            return await ReadAsync<TResponse>(response).ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> createRequest) {
            for (int attempt = 1; ; attempt++) {
                using var request = createRequest();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var response = await Http.SendAsync(request).ConfigureAwait(false);
                var retryable = (int)response.StatusCode == 429 || (int)response.StatusCode >= 500;
                if (!retryable || attempt >= MaxAttempts)
                    return response;

                // Retry-After wins; otherwise 1, 2, 4, 8 seconds.
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                response.Dispose();
                _onRetry?.Invoke(attempt, (int)Math.Ceiling(delay.TotalSeconds));
                await Task.Delay(delay).ConfigureAwait(false);
            }
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response) {
            var text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Lexware: {(int)response.StatusCode} {response.ReasonPhrase}{(string.IsNullOrWhiteSpace(text) ? string.Empty : ": " + text)}");
            return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
        }
    }
}
