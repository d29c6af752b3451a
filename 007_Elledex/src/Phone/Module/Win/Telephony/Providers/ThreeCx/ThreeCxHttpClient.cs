/*
 * An HTTPS client bound to one PBX origin that adds a bearer token to GET and JSON POST requests
 * and caps how much of a response body it reads. The constructor checks and normalizes the base
 * URL, timeout, size limit and the credentials for the chosen authentication mode. Each request
 * then resolves its path against that origin, gets a token, sends, and retries once with a forced
 * token refresh after a 401. Tokens come either from a host-supplied provider or are fetched from
 * the PBX and cached under a semaphore until shortly before expiry, and each operation runs under
 * a linked token that Dispose can cancel.
 */
using System.Threading.Tasks;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

internal sealed class ThreeCxHttpClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly TimeSpan _requestTimeout;
    /// <summary>
    /// Serializes fetching and refreshing the PBX-issued token, so concurrent requests share one
    /// cached token instead of each logging in.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Linked into every operation token; Dispose cancels it so in-flight requests abort, and
    /// SendAsync then does not report that cancel as a timeout.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ThreeCxArchiveAuthenticationMode _authenticationMode;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _archiveUsername;
    private readonly string _archivePassword;
    private readonly string _archiveSecurityCode;
    /// <summary>
    /// Called with (forceRefresh, token) on every request, but only in ExternalAccessToken mode.
    /// </summary>
    private readonly Func<bool, CancellationToken, Task<string>>? _externalAccessTokenProvider;
    private string? _token;
    /// <summary>
    /// Time after which the cached token is fetched again; set in GetTokenAsync a little before the
    /// reported expiry.
    /// </summary>
    private DateTimeOffset _renewAt;
    /// <summary>
    /// 0 while live, 1 once disposed; it is an int so Interlocked.Exchange and Volatile.Read can
    /// operate on it.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Validated as positive in the constructor.
    /// </summary>
    public long MaxRecordingBytes { get; }

    /// <summary>
    /// When useArchiveAuthentication is false, the mode is forced to ServicePrincipal whatever the
    /// options say; handler lets a caller supply its own message handler.
    /// </summary>
    internal ThreeCxHttpClient(ThreeCxConnectionOptions options, HttpMessageHandler? handler = null, bool useArchiveAuthentication = false)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.BaseUrl) || string.IsNullOrWhiteSpace(options.ConnectionId))
            throw new ArgumentException("BaseUrl and ConnectionId are required.");
        var raw = options.BaseUrl.Trim();
        if (!raw.Contains("://", StringComparison.Ordinal))
            raw = "https://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps || baseUri.AbsolutePath != "/" || baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0 || baseUri.UserInfo.Length != 0)
            throw new ArgumentException("BaseUrl must be an HTTPS PBX origin without path, query or user information.");
        // Accepts 1 second to 5 minutes inclusive; the same value is both the HttpClient timeout
        // and each operation's deadline.
        if (options.RequestTimeout < TimeSpan.FromSeconds(1) || options.RequestTimeout > TimeSpan.FromMinutes(5)) throw new ArgumentOutOfRangeException(nameof(options.RequestTimeout));
        if (options.MaxRecordingBytes <= 0) throw new ArgumentOutOfRangeException(nameof(options.MaxRecordingBytes));
        _baseUri = baseUri; _requestTimeout = options.RequestTimeout; MaxRecordingBytes = options.MaxRecordingBytes;
        _authenticationMode = useArchiveAuthentication ? options.ArchiveAuthenticationMode : ThreeCxArchiveAuthenticationMode.ServicePrincipal;
        _clientId = options.ClientId.Trim();
        _clientSecret = options.ClientSecret;
        _archiveUsername = options.ArchiveUsername.Trim();
        _archivePassword = options.ArchivePassword;
        _archiveSecurityCode = options.ArchiveSecurityCode.Trim();
        _externalAccessTokenProvider = options.ArchiveAccessTokenProvider;
        // Runs after all credential fields are assigned, since it reads them rather than the
        // options.
        ValidateAuthenticationConfiguration(useArchiveAuthentication);
        // With redirects off, a 3xx comes back as a non-success status and goes through HttpError
        // instead of being followed.
        _http = new HttpClient(handler ?? new HttpClientHandler() { AllowAutoRedirect = false }, disposeHandler: true) { Timeout = options.RequestTimeout };
    }

    private void ValidateAuthenticationConfiguration(bool useArchiveAuthentication)
    {
        switch (_authenticationMode)
        {
            case ThreeCxArchiveAuthenticationMode.ServicePrincipal:
                if (string.IsNullOrWhiteSpace(_clientId) || string.IsNullOrWhiteSpace(_clientSecret))
                    throw new ArgumentException("ClientId and ClientSecret are required for service-principal authentication.");
                break;
            case ThreeCxArchiveAuthenticationMode.UserCredentials:
                if (!useArchiveAuthentication)
                    throw new ArgumentException("UserCredentials authentication is only supported for archive/XAPI access.");
                if (string.IsNullOrWhiteSpace(_archiveUsername) || string.IsNullOrWhiteSpace(_archivePassword))
                    throw new ArgumentException("ArchiveUsername and ArchivePassword are required for user archive authentication.");
                break;
            case ThreeCxArchiveAuthenticationMode.ExternalAccessToken:
                if (!useArchiveAuthentication)
                    throw new ArgumentException("ExternalAccessToken authentication is only supported for archive/XAPI access.");
                if (_externalAccessTokenProvider == null)
                    throw new ArgumentException("ArchiveAccessTokenProvider is required for external archive authentication.");
                break;
            default:
                // Reached only for a mode value outside the three handled cases.
                throw new ArgumentOutOfRangeException("ArchiveAuthenticationMode");
        }
    }

    /// <summary>
    /// The caller owns and must dispose the returned source. Its deadline starts now, so later work
    /// on the same token shares the remaining time.
    /// </summary>
    internal CancellationTokenSource CreateOperationToken(CancellationToken ct)
    {
        ThrowIfDisposed();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        cts.CancelAfter(_requestTimeout);
        return cts;
    }

    /// <summary>
    /// A relative path is joined to the base. An absolute URL, such as a next-page link from a
    /// response, is accepted only if its scheme, host and port match the configured origin. A query
    /// string is allowed.
    /// </summary>
    internal Uri ResolvePath(string path)
    {
        if (!Uri.TryCreate(_baseUri, path, out var uri) || uri.Scheme != _baseUri.Scheme || uri.Host != _baseUri.Host || uri.Port != _baseUri.Port || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Pagination", "Refusing a URL outside the configured PBX origin.");
        return uri;
    }

    internal async Task<JsonDocument> GetJsonAsync(string path, CancellationToken ct)
    {
        // The response is read after GetAsync has disposed its own operation token, so the body
        // read below gets a fresh deadline of its own.
        using var response = await GetAsync(path, ct).ConfigureAwait(false);
        using var timeout = CreateOperationToken(ct);
        try
        {
            using var source = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            // Exceeding the 16 MiB cap raises InvalidDataException, which is not caught here and
            // reaches the caller as is.
            await CopyLimitedAsync(source, buffer, 16 * 1024 * 1024, timeout.Token).ConfigureAwait(false);
            return JsonDocument.Parse(buffer.ToArray());
        }
        catch (JsonException ex)
        {
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "JSON", "PBX response is not valid JSON. No empty snapshot was assumed.", innerException: ex);
        }
    }

    /// <summary>
    /// Returns an undisposed response that the caller must dispose. One operation token covers both
    /// attempts, so the two tries together share a single deadline.
    /// </summary>
    internal async Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct)
    {
        ThrowIfDisposed();
        using var operation = CreateOperationToken(ct);
        var uri = ResolvePath(path);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await GetTokenAsync(forceRefresh: attempt > 0, operation.Token, ct).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await SendAsync(request, operation.Token, ct).ConfigureAwait(false);
            // The first 401 is dropped and the loop asks for a forced token refresh. A 401 on the
            // second attempt falls through to HttpError as an Authentication error.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) { response.Dispose(); continue; }
            if (!response.IsSuccessStatusCode)
            {
                // The exception keeps only the status code and path, so the response can be
                // disposed before it is thrown.
                var ex = HttpError(response, uri.AbsolutePath);
                response.Dispose();
                throw ex;
            }
            return response;
        }
        // Both iterations end in a return or a throw, so control never arrives here.
        throw new InvalidOperationException("Unreachable retry state.");
    }

    /// <summary>POST a JSON payload and return the status code plus the response body (at most 1 MiB).
    /// A 401 is retried once with a refreshed token; any other non-success status throws.
    /// An unreadable body is handed back as a marker text together with the status.</summary>
    internal async Task<(HttpStatusCode Status, string Body)> PostJsonAsync(string path, string? json, CancellationToken ct)
    {
        ThrowIfDisposed();
        using var operation = CreateOperationToken(ct);
        var uri = ResolvePath(path);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await GetTokenAsync(forceRefresh: attempt > 0, operation.Token, ct).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // A null payload is sent as an empty JSON-typed body.
            request.Content = new StringContent(json ?? string.Empty, System.Text.Encoding.UTF8, "application/json");
            using var response = await SendAsync(request, operation.Token, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) continue;
            if (!response.IsSuccessStatusCode) throw HttpError(response, uri.AbsolutePath);
            try
            {
                using var source = await response.Content.ReadAsStreamAsync(operation.Token).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                // Unlike GetJsonAsync, the body is read under the same operation token as the
                // send, so the whole call shares one deadline.
                await CopyLimitedAsync(source, buffer, 1024 * 1024, operation.Token).ConfigureAwait(false);
                return (response.StatusCode, System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An unreadable body must not be mistaken for "no session / no data" by the caller.
                return (response.StatusCode, "(Antwort nicht lesbar: " + ex.Message + ")");
            }
        }
        throw new InvalidOperationException("Unreachable retry state.");
    }

    /// <summary>
    /// ct is the operation token used for waiting and requests. callerToken is used only to tell a
    /// caller cancel from a timeout. External mode bypasses the gate and the cache entirely.
    /// </summary>
    private async Task<string> GetTokenAsync(bool forceRefresh, CancellationToken ct, CancellationToken callerToken)
    {
        if (_authenticationMode == ThreeCxArchiveAuthenticationMode.ExternalAccessToken)
        {
            ThrowIfDisposed();
            var externalToken = await _externalAccessTokenProvider!(forceRefresh, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(externalToken))
                throw new TelephonyApiException(TelephonyApiError.Authentication, "ExternalAccessToken", "The host did not provide a 3CX access token.");
            return NormalizeBearerToken(externalToken);
        }

        await _tokenGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // Cache hit: reused unless a refresh is forced or the renewal time has passed.
            if (!forceRefresh && _token != null && DateTimeOffset.UtcNow < _renewAt)
                return _token;

            var (token, expiresSeconds) = _authenticationMode switch
            {
                ThreeCxArchiveAuthenticationMode.ServicePrincipal => await RequestServicePrincipalTokenAsync(ct, callerToken).ConfigureAwait(false),
                ThreeCxArchiveAuthenticationMode.UserCredentials => await RequestUserTokenAsync(ct, callerToken).ConfigureAwait(false),
                _ => throw new InvalidOperationException("Unexpected authentication mode.")
            };
            // Accepts lifetimes from 1 second up to one year (31,536,000 s).
            if (expiresSeconds <= 0 || expiresSeconds > 365L * 24 * 60 * 60)
                throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Authentication", "Invalid token lifetime returned by 3CX.");
            _token = NormalizeBearerToken(token);
            // The safety margin is the smaller of 60 s and a tenth of the lifetime. At 3600 s the
            // renewal comes at 3540 s; at 300 s the margin is 30 s, so renewal comes at 270 s.
            _renewAt = DateTimeOffset.UtcNow.AddSeconds(expiresSeconds - Math.Min(60, expiresSeconds / 10.0));
            return _token;
        }
        finally { _tokenGate.Release(); }
    }

    /// <summary>
    /// Client-credentials grant posted as a form to /connect/token. If expires_in is not found, a
    /// lifetime of 3600 seconds is assumed.
    /// </summary>
    private async Task<(string Token, long ExpiresSeconds)> RequestServicePrincipalTokenAsync(CancellationToken ct, CancellationToken callerToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ResolvePath("/connect/token"))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = _clientId,
                ["client_secret"] = _clientSecret,
                ["grant_type"] = "client_credentials"
            })
        };
        using var response = await SendAsync(request, ct, callerToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw HttpError(response, "/connect/token");
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var token = JsonValue.Text(doc.RootElement, "access_token");
            // This exception is not a JsonException, so the catch below lets it through unwrapped.
            if (string.IsNullOrWhiteSpace(token)) throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "/connect/token", "No access_token was returned.");
            return (token, JsonValue.Integer(doc.RootElement, "expires_in") ?? 3600);
        }
        catch (JsonException ex) { throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "/connect/token", "Invalid token response JSON.", innerException: ex); }
    }

    private async Task<(string Token, long ExpiresSeconds)> RequestUserTokenAsync(CancellationToken ct, CancellationToken callerToken)
    {
        // The security code is trimmed and may be empty when no second factor is configured.
        var payload = JsonSerializer.Serialize(new
        {
            Username = _archiveUsername,
            Password = _archivePassword,
            SecurityCode = _archiveSecurityCode
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, ResolvePath("/webclient/api/Login/GetAccessToken"))
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json")
        };
        // Origin is the scheme, host and port of the base URI, and Referer points at the PBX's
        // /webclient/ page.
        request.Headers.TryAddWithoutValidation("Ngsw-Bypass", "bypass");
        request.Headers.TryAddWithoutValidation("Origin", _baseUri.GetLeftPart(UriPartial.Authority));
        request.Headers.Referrer = ResolvePath("/webclient/");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await SendAsync(request, ct, callerToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw await CreateUserLoginErrorAsync(response, "/webclient/api/Login/GetAccessToken", ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            var status = JsonValue.Text(root, "Status");
            // The access token must be inside a nested Token object. Status is read first only so
            // the error message can include it.
            if (!root.TryGetProperty("Token", out var token) || token.ValueKind != JsonValueKind.Object)
                throw new TelephonyApiException(TelephonyApiError.Authentication, "/webclient/api/Login/GetAccessToken", $"3CX user login returned no token. Check username/password and, if required, the current 2FA security code. Status: {status ?? "unknown"}.");
            var accessToken = JsonValue.Text(token, "access_token");
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new TelephonyApiException(TelephonyApiError.Authentication, "/webclient/api/Login/GetAccessToken", "3CX user login returned no access_token. Check the user login and 2FA requirements.");
            // expires_in is read from the nested Token object, not from the root.
            return (accessToken, JsonValue.Integer(token, "expires_in") ?? 3600);
        }
        catch (JsonException ex) { throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "/webclient/api/Login/GetAccessToken", "Invalid user-login response JSON.", innerException: ex); }
    }

    /// <summary>
    /// Builds the error on a best-effort basis. Only a JSON parse failure is swallowed, so a
    /// failure to read the body still propagates. Both "Status" and "status" are accepted.
    /// </summary>
    private static async Task<TelephonyApiException> CreateUserLoginErrorAsync(HttpResponseMessage response, string operation, CancellationToken ct)
    {
        string? status = null;
        var twoFactorHint = false;
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(body))
            {
                using var doc = JsonDocument.Parse(body);
                status = JsonValue.Text(doc.RootElement, "Status") ?? JsonValue.Text(doc.RootElement, "status");
                // Any TwoFactorAuth value other than null sets the hint; its content is not
                // inspected.
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("TwoFactorAuth", out var tfa) && tfa.ValueKind != JsonValueKind.Null && tfa.ValueKind != JsonValueKind.Undefined)
                    twoFactorHint = true;
            }
        }
        catch (JsonException) { }
        var detail = status == null ? string.Empty : $" 3CX status: {status}.";
        if (twoFactorHint)
            detail += " 2FA information was returned; use a current security code if required.";
        // A 401 with status X gives "3CX /webclient/api/Login/GetAccessToken: HTTP 401. 3CX
        // status: X. Check …", and the numeric status is also kept on the exception.
        return new TelephonyApiException(TelephonyApiError.Authentication, operation,
            $"3CX {operation}: HTTP {(int)response.StatusCode}.{detail} " +
            "Check the Web Client username/password, current 2FA code if enabled, and that the user can log in to the 3CX Web Client.", (int)response.StatusCode);
    }

    /// <summary>
    /// "  Bearer abc  " becomes "abc", and the prefix match ignores case. An empty result, or one
    /// with inner whitespace such as "abc def", is rejected.
    /// </summary>
    private static string NormalizeBearerToken(string token)
    {
        var value = token.Trim();
        if (value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            value = value["Bearer ".Length..].Trim();
        if (value.Length == 0 || value.Any(char.IsWhiteSpace))
            throw new TelephonyApiException(TelephonyApiError.Authentication, "AccessToken", "Invalid bearer token supplied.");
        return value;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct, CancellationToken callerToken)
    {
        // ResponseHeadersRead keeps the body unbuffered, so the size caps apply only where the
        // body is read through CopyLimitedAsync. A cancel that neither the caller nor Dispose
        // made is the operation's deadline or the client's timeout, and is reported as a timeout.
        try { return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (OperationCanceledException ex) when (!callerToken.IsCancellationRequested && !_lifetime.IsCancellationRequested) { throw new TelephonyApiException(TelephonyApiError.Timeout, request.RequestUri!.AbsolutePath, "PBX request timed out.", innerException: ex); }
        catch (HttpRequestException ex) { throw new TelephonyApiException(TelephonyApiError.Transport, request.RequestUri!.AbsolutePath, "PBX network/TLS request failed.", innerException: ex); }
    }

    /// <summary>
    /// 401 maps to Authentication, 403 to Forbidden, 404 to EndpointUnavailable and 429 to
    /// RateLimited. Every other non-success status, including 3xx and 5xx, maps to Other.
    /// </summary>
    private static TelephonyApiException HttpError(HttpResponseMessage response, string operation) =>
        new(response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => TelephonyApiError.Authentication,
            HttpStatusCode.Forbidden => TelephonyApiError.Forbidden,
            HttpStatusCode.NotFound => TelephonyApiError.EndpointUnavailable,
            (HttpStatusCode)429 => TelephonyApiError.RateLimited,
            _ => TelephonyApiError.Other
        }, operation, $"3CX {operation}: HTTP {(int)response.StatusCode}. Check the active identity's role/department rights, endpoint and credentials. No missing-content result was assumed.", (int)response.StatusCode);

    /// <summary>
    /// Returns the number of bytes copied, and exactly maxBytes is still allowed. When a chunk
    /// would pass the limit, that chunk is not written, but earlier chunks are already in the
    /// destination.
    /// </summary>
    internal static async Task<long> CopyLimitedAsync(Stream source, Stream destination, long maxBytes, CancellationToken ct)
    {
        var buffer = new byte[81_920]; long total = 0;
        for (;;)
        {
            var read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0) return total;
            // Written as total > maxBytes - read so total + read cannot overflow. With a 1,048,576
            // limit, total 1,000,000 and read 81,920, the check compares 1,000,000 with 966,656
            // and throws.
            if (total > maxBytes - read) throw new InvalidDataException("Response exceeds the configured size limit.");
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
        }
    }

    /// <summary>
    /// The volatile read pairs with the Interlocked write in Dispose, so another thread sees the
    /// disposed flag.
    /// </summary>
    internal void ThrowIfDisposed() { if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(ThreeCxHttpClient)); }
    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Lifetime is cancelled before the client is disposed, so pending sends end as
        // caller-style cancels rather than timeouts. Disposing the HttpClient also disposes its
        // handler, because the constructor passed disposeHandler true.
        _lifetime.Cancel(); _http.Dispose(); _token = null;
    }
}
