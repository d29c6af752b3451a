/*
 * Lists and downloads call recordings from a PBX through the same HTTPS endpoints its browser web
 * client uses, authenticating with a user login rather than API credentials. Both public entry
 * points get a MyPhone session key from GetSessionKeyAsync, which restores a saved session once,
 * reuses a cached key, or obtains an access token by refreshing or by logging in, and then opens a
 * new MyPhone session. Listing posts a hand-built protobuf request in batches of ServerBatchSize,
 * parses the protobuf reply, then filters, sorts and pages the full result in memory behind a
 * hashed continuation cursor. Tokens, the session key and the shared cookie container live in
 * instance fields; apart from Dispose, they change only while _sessionGate is held, and they are
 * saved to the optional session store after each new session or successful refresh. Every request
 * passes through SendAsync, which maps timeouts and transport failures to TelephonyApiException
 * and stops when Dispose cancels _lifetime.
 */
#nullable enable
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

/// <summary>
/// Read-only recording compatibility path for 3CX versions whose supported Xapi surface does
/// not expose call recordings.
///
/// This mirrors the official 3CX Web Client login and MyPhone recording access used by the
/// browser, but deliberately separates DevInfo/XAPI credentials from the Web Client's cookie
/// session. The provider only lists metadata values visible in the normal Web Client recordings
/// table and downloads selected recordings explicitly.
/// </summary>
internal sealed class ThreeCxWebClientRecordingProvider : IDisposable
{
    private const string LoginPath = "/webclient/api/Login/GetAccessToken";
    private const string ConnectTokenPath = "/connect/token";
    private const string MyPhoneSessionPath = "/webclient/api/MyPhone/session";
    private const string MyPhoneServicePath = "/MyPhone/MPWebService.asmx";
    /// <summary>
    /// Number of rows requested per server call. A batch shorter than this ends
    /// LoadAllRecordingsAsync, and BuildRecordingListRequest rejects any larger page size.
    /// </summary>
    private const int ServerBatchSize = 80;

    /// <summary>
    /// Validated HTTPS origin whose path is exactly "/". ResolvePath refuses any derived URI that
    /// does not keep its scheme, host and port.
    /// </summary>
    private readonly Uri _baseUri;
    private readonly string _connectionId;
    private readonly string _extension;
    private readonly string _username;
    private readonly string _password;
    private readonly string _securityCode;
    private readonly TimeSpan _requestTimeout;
    private readonly long _maxRecordingBytes;
    /// <summary>
    /// Given to the handler, so it receives Set-Cookie values from login and token responses and
    /// sends them on later requests. GetRefreshCookieValue reads the refresh cookie from here, and
    /// TryRestoreSavedSessionOnce and SnapshotCookies move cookies in and out of it.
    /// </summary>
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;
    /// <summary>
    /// Single-entry gate around GetSessionKeyAsync, so concurrent list and download calls share one
    /// login or refresh instead of starting several in parallel.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into every operation token, so requests and body reads still
    /// running stop once the provider is disposed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ITelephonySessionStore? _sessionStore;
    /// <summary>
    /// Store key built from the lowercased authority and username, so a snapshot saved for another
    /// PBX or another user of the same connection is never loaded.
    /// </summary>
    private readonly string _sessionStoreScope;
    private string? _sessionKey;
    /// <summary>
    /// Until this moment a cached session key is reused without asking the server. The
    /// restored-candidate flag can bypass this check once.
    /// </summary>
    private DateTimeOffset _sessionRenewAt = DateTimeOffset.MinValue;
    private string? _accessToken;
    /// <summary>
    /// A cached access token is only reused while more than 30 seconds remain before this time.
    /// </summary>
    private DateTimeOffset _accessTokenExpiresAt = DateTimeOffset.MinValue;
    private string? _refreshToken;
    /// <summary>
    /// Set on the first restore attempt, even when loading fails, so the store is read at most once
    /// per instance.
    /// </summary>
    private bool _savedSessionLoaded;
    /// <summary>
    /// True when the restored snapshot held any credential. In that case, if the refresh fails and
    /// no security code is configured, GetSessionKeyAsync asks for a new 2FA code instead of
    /// logging in with the password.
    /// </summary>
    private bool _restoredPersistentLogin;
    /// <summary>
    /// Reason text from the most recent refresh attempt. It is appended to the re-login error
    /// message, and null means the last refresh succeeded or none has run.
    /// </summary>
    private string? _lastRefreshFailure;
    /// <summary>
    /// Lets a restored session key be tried once even if its saved renewal time has passed. It is
    /// cleared on the first pass through GetSessionKeyAsync.
    /// </summary>
    private bool _restoredSessionCandidate;
    /// <summary>
    /// 0 while the provider is live and 1 after Dispose. It is set atomically by Dispose and read
    /// by Check.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Validates the options before any network work. Only the user-credentials archive mode is
    /// accepted, and a username is always required.
    /// </summary>
    internal ThreeCxWebClientRecordingProvider(ThreeCxConnectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (options.ArchiveAuthenticationMode != ThreeCxArchiveAuthenticationMode.UserCredentials)
        {
            throw new ArgumentException(
                "3CX Web Client recordings require ArchiveAuthenticationMode.UserCredentials.");
        }

        if (string.IsNullOrWhiteSpace(options.ArchiveUsername))
        {
            throw new ArgumentException(
                "ArchiveUsername is required for Web Client recording access.");
        }

        // An empty password is allowed only when a session store exists. If nothing usable is
        // restored later, GetSessionKeyAsync fails with an authentication error instead.
        if (string.IsNullOrWhiteSpace(options.ArchivePassword) && options.SessionStore is null)
        {
            throw new ArgumentException(
                "ArchivePassword is required unless an encrypted host session store can restore a saved Web Client session.");
        }

        string urlText = options.BaseUrl.Trim();
        if (!urlText.Contains("://", StringComparison.Ordinal))
        {
            urlText = "https://" + urlText;
        }

        if (!Uri.TryCreate(urlText, UriKind.Absolute, out Uri? baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps
            || baseUri.AbsolutePath != "/"
            || baseUri.Query.Length != 0
            || baseUri.Fragment.Length != 0
            || baseUri.UserInfo.Length != 0)
        {
            throw new ArgumentException(
                "BaseUrl must be an HTTPS PBX origin without path, query or user information.");
        }

        _baseUri = baseUri;
        _connectionId = options.ConnectionId;
        _extension = options.Extension.Trim();
        _username = options.ArchiveUsername.Trim();
        // The password is kept untrimmed, unlike the other credential fields, so leading or
        // trailing spaces are sent as typed.
        _password = options.ArchivePassword;
        _securityCode = options.ArchiveSecurityCode.Trim();
        _requestTimeout = options.RequestTimeout;
        _maxRecordingBytes = options.MaxRecordingBytes;
        _sessionStore = options.SessionStore;
        _sessionStoreScope = "3cx-webclient|" + _baseUri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() + "|" + _username.ToLowerInvariant();

        // With redirects disabled, a 3xx reply reaches the caller as a non-success status and ends
        // up in HttpError or the login error path. It is never followed to another URL.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = _cookies,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        // HttpClient gets the same timeout that CreateOperationToken applies per operation, so
        // either limit can end a request.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = options.RequestTimeout
        };
    }

    /// <summary>
    /// Every call loads the complete recording list from the server and then works in memory. Rows
    /// are kept when From &lt;= StartedAt &lt; Until, ordered newest first with the higher ID first
    /// on ties, and the page starts at the offset decoded from the continuation token. Offsets
    /// index this freshly loaded list.
    /// </summary>
    internal async Task<ArchivePage<CallRecordingInfo>> GetVisibleRecordingsAsync(
        RecordingQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        Check();

        // A default From, or an Until equal to or before From, is rejected before any network
        // call.
        if (query.From == default || query.Until <= query.From)
        {
            throw new ArgumentException("A valid From/Until interval is required.");
        }

        int pageSize = query.PageSize;
        // The caller's page size ranges from 1 to 500 and is separate from the server batch size
        // of 80.
        if (pageSize < 1 || pageSize > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(query.PageSize));
        }

        // Binds the cursor to this exact query, so a token from a different interval, page size or
        // connection fails in ReadRecordingCursor.
        string queryKey = RecordingQueryKey(query);
        int offset = ReadRecordingCursor(query.ContinuationToken, queryKey);
        var rows = (await LoadAllRecordingsAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => item.StartedAt >= query.From && item.StartedAt < query.Until)
            .OrderByDescending(item => item.StartedAt)
            .ThenByDescending(item => item.Id)
            .ToList();

        // An offset equal to the row count is accepted and yields an empty page. For example, with
        // 30 rows, offset 30 returns no items and a null token, while offset 31 throws.
        if (offset > rows.Count)
        {
            throw new ArgumentException(
                "Continuation token points beyond the current recording result set.",
                nameof(query));
        }

        // The "webrecording:" prefix on the reference is what ParseRecordingId later requires
        // before a download is accepted.
        var page = rows.Skip(offset).Take(query.PageSize).Select(item => new CallRecordingInfo(
            new RecordingReference(_connectionId, "webrecording:" + item.Id.ToString(CultureInfo.InvariantCulture)),
            item.StartedAt,
            item.EndedAt,
            IsArchived: null)
        {
            OtherParty = item.OtherParty,
            LineName = item.LineName,
            Capabilities = RecordingCapabilities.Audio
        }).ToList();

        // Example: 130 rows, offset 100, page size 50 gives 30 items and nextOffset 130. That is
        // not below 130, so no token is issued.
        int nextOffset = checked(offset + page.Count);
        string? nextToken = nextOffset < rows.Count
            ? WriteRecordingCursor(queryKey, nextOffset)
            : null;

        return new ArchivePage<CallRecordingInfo>(page.AsReadOnly(), nextToken);
    }

    /// <summary>
    /// Streams one recording into the caller's stream. It tries the cached session key first and,
    /// after a 401 or 403, builds a new session exactly once before trying again. Bytes already
    /// written stay in the destination if the size limit is exceeded or the read fails partway
    /// through.
    /// </summary>
    internal async Task<RecordingDownloadInfo> DownloadRecordingAsync(
        RecordingReference recording,
        Stream destination,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(destination);
        Check();

        if (!destination.CanWrite)
        {
            throw new ArgumentException("Destination stream must be writable.");
        }

        // References carry the connection id they were issued for. One from another provider
        // instance is refused before any request is made.
        if (!string.Equals(recording.ProviderConnectionId, _connectionId, StringComparison.Ordinal))
        {
            throw new ArgumentException("Reference belongs to another PBX connection.");
        }

        long webRecordingId = ParseRecordingId(recording.RecordingId);
        // Command-Muster: bei MP_WS_401 ist eine gespeicherte MyPhone-sessionKey wertlos.
        // Deshalb wird die Webclient-Sitzung nach 401/403 genau einmal neu aufgebaut.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The first pass may reuse the cached key. The second pass forces GetSessionKeyAsync
            // to log in or refresh and open a new session.
            string sessionKey = await GetSessionKeyAsync(forceRefresh: attempt > 0, cancellationToken).ConfigureAwait(false);
            // The session key goes both into the sessionId query parameter and into the
            // Myphonesession header set below.
            string downloadPath = "/MyPhone/downloadRecording/" +
                webRecordingId.ToString(CultureInfo.InvariantCulture) +
                "?sessionId=" + Uri.EscapeDataString(sessionKey);

            using var request = new HttpRequestMessage(HttpMethod.Get, ResolvePath(downloadPath));
            request.Headers.TryAddWithoutValidation("Myphonesession", sessionKey);
            request.Headers.TryAddWithoutValidation("Ngsw-Bypass", "bypass");
            request.Headers.TryAddWithoutValidation("Origin", _baseUri.GetLeftPart(UriPartial.Authority));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("audio/wav"));

            using HttpResponseMessage response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only the first pass retries. A second 401 or 403 falls through to HttpError as an
            // authentication or forbidden error.
            if ((response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                && attempt == 0)
            {
                continue;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw HttpError(response, "MyPhone/downloadRecording");
            }

            string contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(contentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
            {
                throw new TelephonyApiException(
                    TelephonyApiError.InvalidResponse,
                    "MyPhone/downloadRecording",
                    "3CX did not return an audio payload for the selected Web Client recording.");
            }

            // A declared Content-Length over the limit is refused before reading. Without the
            // header, CopyLimitedAsync enforces the limit while streaming.
            if (response.Content.Headers.ContentLength is long contentLength && contentLength > _maxRecordingBytes)
            {
                throw new InvalidDataException("Recording exceeds the configured download size limit.");
            }

            // The RFC 5987 FileNameStar value takes precedence over the plain FileName.
            // SafeFileName replaces either one if it is unusable.
            string? rawFileName = response.Content.Headers.ContentDisposition?.FileNameStar
                                  ?? response.Content.Headers.ContentDisposition?.FileName;
            string fileName = SafeFileName(rawFileName, webRecordingId, contentType);

            using CancellationTokenSource operation = CreateOperationToken(cancellationToken);
            using Stream source = await response.Content
                .ReadAsStreamAsync(operation.Token)
                .ConfigureAwait(false);

            long byteCount = await CopyLimitedAsync(
                    source,
                    destination,
                    _maxRecordingBytes,
                    operation.Token)
                .ConfigureAwait(false);

            return new RecordingDownloadInfo(fileName, contentType, byteCount);
        }

        // The second pass never continues the loop, so control only reaches this throw if the loop
        // bounds change.
        throw new InvalidOperationException("Unreachable Web Client recording retry state.");
    }

    /// <summary>
    /// Fetches batches at offsets 0, 80, 160 and so on until a batch is empty or shorter than
    /// ServerBatchSize. Duplicate IDs across batches are kept only once. Example: batches of 80, 80
    /// and 15 rows take three calls and stop after the short one.
    /// </summary>
    private async Task<IReadOnlyList<WebRecording>> LoadAllRecordingsAsync(CancellationToken ct)
    {
        var all = new List<WebRecording>();
        var ids = new HashSet<long>();
        int offset = 0;

        while (true)
        {
            var page = await LoadPageAsync(offset, ct).ConfigureAwait(false);
            if (page.Count == 0)
            {
                break;
            }

            int added = 0;
            foreach (WebRecording item in page)
            {
                if (ids.Add(item.Id))
                {
                    all.Add(item);
                    added++;
                }
            }

            // A short batch means the server has no more rows, which saves one extra request that
            // would only return an empty batch.
            if (page.Count < ServerBatchSize)
            {
                break;
            }

            // A full batch with only IDs already seen would otherwise repeat forever, so it is
            // treated as a protocol change and fails.
            if (added == 0)
            {
                throw new TelephonyApiException(
                    TelephonyApiError.InvalidResponse,
                    "MyPhone recordings",
                    "3CX returned the same recording page again. The internal Web Client paging protocol may have changed.");
            }

            // The offset advances by the rows received, not by the rows added, so partial overlaps
            // between batches still move forward.
            offset = checked(offset + page.Count);
        }

        return all.AsReadOnly();
    }

    /// <summary>
    /// Hashes the connection id, the UTC round-trip forms of From and Until, and the page size,
    /// each separated by a newline. The result is 64 uppercase hex characters from SHA-256, and any
    /// change to these inputs gives a different key.
    /// </summary>
    private string RecordingQueryKey(RecordingQuery query)
    {
        string intervalText = string.Concat(
            _connectionId,
            "\n",
            query.From.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            "\n",
            query.Until.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            "\n",
            query.PageSize.ToString(CultureInfo.InvariantCulture));

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(intervalText)));
    }

    /// <summary>
    /// Decodes the cursor written by WriteRecordingCursor. A blank token means the first page,
    /// offset 0. Any decode failure, key mismatch or negative offset becomes one ArgumentException.
    /// </summary>
    private static int ReadRecordingCursor(string? token, string queryKey)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return 0;
        }

        // Caps the token length before Base64 decoding, so oversized input is rejected without
        // allocating for it.
        if (token.Length > 4096)
        {
            throw new ArgumentException("Continuation token is too large.", nameof(token));
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(token);
            var cursor = JsonSerializer.Deserialize<WebRecordingCursor>(Encoding.UTF8.GetString(bytes));
            // An empty FormatException is thrown on purpose so that the catch below reports
            // mismatched, stale and malformed tokens the same way.
            if (cursor is null || cursor.QueryKey != queryKey || cursor.Offset < 0)
            {
                throw new FormatException();
            }

            return cursor.Offset;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            throw new ArgumentException("Invalid or stale recording continuation token.", nameof(token));
        }
    }

    /// <summary>
    /// Serialises the query key and offset as JSON and encodes the UTF-8 bytes as Base64. It is the
    /// exact inverse of ReadRecordingCursor.
    /// </summary>
    private static string WriteRecordingCursor(string queryKey, int offset)
    {
        string json = JsonSerializer.Serialize(new WebRecordingCursor(queryKey, offset));
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Fetches one batch of rows starting at offset. It uses the same single retry on 401/403 as
    /// the download path, with the second pass forcing a new session.
    /// </summary>
    private async Task<IReadOnlyList<WebRecording>> LoadPageAsync(
        int offset,
        CancellationToken ct)
    {
        // Command-Muster: Das gespeicherte MyPhone-Session-Objekt kann zwischen 3CX-Neustarts
        // wertvoll sein, ist aber ausdrücklich nicht die alleinige Wahrheit. Ein MP_WS_401 führt
        // genau einmal zu einer frischen Webclient-/MyPhone-Sitzung, ohne die Audiodatei herunterzuladen.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string sessionKey = await GetSessionKeyAsync(forceRefresh: attempt > 0, ct).ConfigureAwait(false);
            // The request body depends only on offset and batch size, so rebuilding it on the
            // retry produces the same bytes.
            byte[] requestBody = BuildRecordingListRequest(offset, ServerBatchSize);

            using var request = new HttpRequestMessage(HttpMethod.Post, ResolvePath(MyPhoneServicePath));
            // Adapter-Wissen: Das ASMX-MyPhone-Webclient-Protokoll erwartet MyPhonesession als Header,
            // nicht als Query-Parameter.
            request.Headers.TryAddWithoutValidation("Myphonesession", sessionKey);
            // These headers copy what the browser web client sends with the request. The same set
            // appears on every web-client call in this class.
            request.Headers.TryAddWithoutValidation("Ngsw-Bypass", "bypass");
            request.Headers.TryAddWithoutValidation("Origin", _baseUri.GetLeftPart(UriPartial.Authority));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            request.Content = new ByteArrayContent(requestBody);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using HttpResponseMessage response = await SendAsync(request, ct).ConfigureAwait(false);
            if ((response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                && attempt == 0)
            {
                continue;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw HttpError(response, "MyPhone/MPWebService.asmx recordings");
            }

            // Anything other than application/octet-stream is treated as a protocol change,
            // because the parser below expects raw protobuf bytes.
            if (!string.Equals(
                    response.Content.Headers.ContentType?.MediaType ?? string.Empty,
                    "application/octet-stream",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new TelephonyApiException(
                    TelephonyApiError.InvalidResponse,
                    "MyPhone recordings",
                    "3CX returned an unexpected content type. The internal Web Client protocol may have changed.");
            }

            using CancellationTokenSource operation = CreateOperationToken(ct);
            using Stream source = await response.Content
                .ReadAsStreamAsync(operation.Token)
                .ConfigureAwait(false);

            // Batch replies are capped at 16 MiB, a limit separate from the per-recording
            // _maxRecordingBytes.
            byte[] body = await ReadAllLimitedAsync(
                    source,
                    16L * 1024L * 1024L,
                    operation.Token)
                .ConfigureAwait(false);

            // The configured extension decides which party of each row counts as the own line and
            // which as the other party.
            return ParseRecordingList(body, _extension);
        }

        throw new InvalidOperationException("Unreachable Web Client recordings retry state.");
    }

    /// <summary>
    /// Returns a usable MyPhone session key while holding _sessionGate. It restores a saved session
    /// once, reuses the cached key if allowed, and otherwise gets an access token in this order:
    /// cached token, refresh, then password login followed by a refresh. It then opens a new
    /// MyPhone session, repairing one auth failure with a refresh, stores the key with its renewal
    /// time and saves a snapshot. Callers must call it again with forceRefresh set after the server
    /// rejects the key.
    /// </summary>
    private async Task<string> GetSessionKeyAsync(bool forceRefresh, CancellationToken ct)
    {
        // WaitAsync sits before the try, so a cancelled wait never reaches the finally block and
        // never releases a gate it did not acquire.
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, so a Dispose that happened while this call was queued
            // is noticed before any network work.
            Check();
            // Runs only on the first call, and it runs here under the gate so restored fields
            // cannot race with a login started by another caller.
            TryRestoreSavedSessionOnce();

            if (!forceRefresh && !string.IsNullOrWhiteSpace(_sessionKey))
            {
                // A restored key is tried once even if its saved renewal time has passed. If the
                // server then rejects it, the caller's retry comes back with forceRefresh set.
                if (_restoredSessionCandidate || DateTimeOffset.UtcNow < _sessionRenewAt)
                {
                    _restoredSessionCandidate = false;
                    return _sessionKey;
                }
            }
            // Cleared on every path, so after the first call the renewal time alone decides
            // whether the key is reused.
            _restoredSessionCandidate = false;

            string? accessToken = null;
            // Fallback lifetime in seconds when no source below supplies one.
            long accessTokenLifetime = 3600;

            // Example: a token with 45 s left passes the 30 s margin, and its remaining lifetime
            // becomes Math.Max(60, 45) = 60. A token with 20 s left is not reused.
            if (!forceRefresh && !string.IsNullOrWhiteSpace(_accessToken)
                && DateTimeOffset.UtcNow.AddSeconds(30) < _accessTokenExpiresAt)
            {
                accessToken = _accessToken;
                accessTokenLifetime = Math.Max(
                    60,
                    (long)(_accessTokenExpiresAt - DateTimeOffset.UtcNow).TotalSeconds);
            }

            // A refresh is only tried when a refresh token or refresh cookie exists. Rejected
            // refreshes return null here, but timeouts and transport errors still throw.
            if (string.IsNullOrWhiteSpace(accessToken) && HasRefreshSession())
            {
                (accessToken, accessTokenLifetime) = await TryRefreshAccessTokenAsync(ct)
                    .ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    RememberAccessToken(accessToken, accessTokenLifetime);
                }
            }

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // A restored login whose refresh failed is not silently replaced by a password
                // login unless a security code is set. Even with a stored password, this throws
                // and asks only for a current 2FA code.
                if (_restoredPersistentLogin && string.IsNullOrWhiteSpace(_securityCode))
                {
                    string refreshReason = string.IsNullOrWhiteSpace(_lastRefreshFailure)
                        ? string.Empty
                        : " Letzter Sitzungs-Refresh: " + _lastRefreshFailure + ".";

                    throw new TelephonyApiException(
                        TelephonyApiError.Authentication,
                        ConnectTokenPath,
                        "Die gemerkte 3CX-Webclient-Anmeldung konnte nicht erneuert werden." + refreshReason +
                        " 3CX verlangt deshalb eine echte Neuanmeldung. Das gespeicherte Passwort kann weiterverwendet werden; bitte nur einen aktuellen 2FA-Code eingeben.");
                }

                // With no token from cache or refresh and no password, no login is possible, so
                // the caller is asked for credentials.
                if (string.IsNullOrWhiteSpace(_password))
                {
                    throw new TelephonyApiException(
                        TelephonyApiError.Authentication,
                        LoginPath,
                        "Keine gültige gemerkte 3CX-Anmeldung vorhanden. Bitte Passwort und bei Bedarf einen aktuellen 2FA-Code eingeben.");
                }

                (accessToken, accessTokenLifetime) = await LoginWithCredentialsAsync(ct)
                    .ConfigureAwait(false);
                // The login token is stored at once, so it remains usable if the follow-up refresh
                // below fails.
                RememberAccessToken(accessToken, accessTokenLifetime);

                // Official command flow: acquire the fresh token, obtain the refresh cookie, then
                // completing the challenge with a refreshed token before requesting MyPhone session.
                if (HasRefreshSession())
                {
                    (string? challengeAccessToken, long challengeLifetime) = await TryRefreshAccessTokenAsync(ct)
                        .ConfigureAwait(false);

                    // If the follow-up refresh yields no token, the token from the login is still
                    // used for the session request.
                    if (!string.IsNullOrWhiteSpace(challengeAccessToken))
                    {
                        accessToken = challengeAccessToken;
                        accessTokenLifetime = challengeLifetime;
                        RememberAccessToken(accessToken, accessTokenLifetime);
                    }
                }
            }

            string sessionKey;
            try
            {
                sessionKey = await CreateMyPhoneSessionAsync(accessToken, ct)
                    .ConfigureAwait(false);
            }
            catch (TelephonyApiException exception)
                when ((exception.Kind == TelephonyApiError.Authentication
                       || exception.Kind == TelephonyApiError.Forbidden)
                      && HasRefreshSession())
            {
                // The rejected token is dropped before refreshing, so if the refresh also fails,
                // later calls do not reuse it from the cache.
                _accessToken = null;
                _accessTokenExpiresAt = DateTimeOffset.MinValue;

                (string? repairedToken, long repairedLifetime) = await TryRefreshAccessTokenAsync(ct)
                    .ConfigureAwait(false);

                // Without a replacement token, the original session error is rethrown unchanged
                // with its status code.
                if (string.IsNullOrWhiteSpace(repairedToken))
                {
                    throw;
                }

                RememberAccessToken(repairedToken, repairedLifetime);
                accessToken = repairedToken;
                accessTokenLifetime = repairedLifetime;
                sessionKey = await CreateMyPhoneSessionAsync(accessToken, ct)
                    .ConfigureAwait(false);
            }

            _sessionKey = sessionKey;
            // The renewal delay is the token lifetime minus 60 s, clamped to 60..1200 s. Example:
            // 3600 gives min(3540, 1200) = 1200 s; 90 gives 30, raised to 60 s.
            _sessionRenewAt = DateTimeOffset.UtcNow.AddSeconds(
                Math.Max(60, Math.Min(accessTokenLifetime - 60, 1200)));
            // The new key, its renewal time and the current tokens and cookies are saved, so a
            // later instance can reuse them.
            SaveSessionSnapshot();

            return sessionKey;
        }
        finally
        {
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Records the token and its absolute expiry. Lifetimes below 60 s, including 0 or negative
    /// values, are raised to 60 s.
    /// </summary>
    private void RememberAccessToken(string accessToken, long lifetime)
    {
        _accessToken = accessToken;
        _accessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, lifetime));
    }

    /// <summary>
    /// Posts the username, password and security code as JSON to the login endpoint. The access
    /// token is read from the "Token" object, any refresh_token it contains is kept, and expires_in
    /// defaults to 3600 s. A non-success status becomes an authentication error built from the
    /// response body.
    /// </summary>
    private async Task<(string AccessToken, long Lifetime)> LoginWithCredentialsAsync(
        CancellationToken ct)
    {
        // Unterschied zu früheren Versionen: Das AUTHCODE-Feld (SecCode) wird
        // im Command-Protokoll ausnahmslos geschickt, auch wenn es leer ist.
        string loginJson = JsonSerializer.Serialize(new
        {
            Username = _username,
            Password = _password,
            SecCode = _securityCode
        });

        using var login = new HttpRequestMessage(HttpMethod.Post, ResolvePath(LoginPath))
        {
            Content = new StringContent(loginJson, Encoding.UTF8, "application/json")
        };
        login.Headers.TryAddWithoutValidation("Ngsw-Bypass", "bypass");
        login.Headers.TryAddWithoutValidation("Origin", _baseUri.GetLeftPart(UriPartial.Authority));
        // The Referrer header points at the web-client page, matching the headers the browser
        // sends for the login.
        login.Headers.Referrer = ResolvePath("/webclient/");
        login.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using HttpResponseMessage loginResponse = await SendAsync(login, ct).ConfigureAwait(false);

        // Login liefert den RefreshTokenCookie weiterhin im regulären Set-Cookie-Header
        // (im Command per CURLINFO_COOKIELIST extrahiert, hier automatisch vom CookieContainer).
        CaptureRefreshCookieFromResponse(loginResponse);

        // The status is checked only after the response has gone through the handler, so cookies
        // set by a rejected login are still stored in the container.
        if (!loginResponse.IsSuccessStatusCode)
        {
            throw await CreateWebClientLoginErrorAsync(loginResponse, ct)
                .ConfigureAwait(false);
        }

        string responseJson = await loginResponse.Content.ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        // Only JsonException is turned into InvalidResponse here. The authentication exceptions
        // thrown inside the try pass through unchanged.
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseJson);
            JsonElement root = document.RootElement;
            string? status = JsonText(root, "Status");

            // A missing or non-object Token gives an authentication error that includes the Status
            // text, or "unknown" when there is none.
            if (!root.TryGetProperty("Token", out JsonElement token) || token.ValueKind != JsonValueKind.Object)
            {
                throw new TelephonyApiException(
                    TelephonyApiError.Authentication,
                    LoginPath,
                    $"3CX Web Client login returned no token. Status: {status ?? "unknown"}.");
            }

            string? accessToken = JsonText(token, "access_token");
            if (accessToken is null)
            {
                throw new TelephonyApiException(
                    TelephonyApiError.Authentication,
                    LoginPath,
                    "3CX Web Client login returned no access_token.");
            }

            // Keeps the previous refresh token when the login reply has none, so a cookie-only
            // login does not erase a body token restored earlier.
            _refreshToken = JsonText(token, "refresh_token") ?? _refreshToken;
            // expires_in may be a JSON number or a numeric string, because JsonText returns a
            // number's raw text. A value like 3600.5 fails long parsing and falls back to 3600.
            long lifetime = JsonInteger(token, "expires_in") ?? 3600;

            return (accessToken, lifetime);
        }
        catch (JsonException exception)
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                LoginPath,
                "3CX Web Client login returned invalid JSON.",
                innerException: exception);
        }
    }

    /// <summary>
    /// Tries to get a new access token without a password. It tries the cookie variant first and
    /// then the body-token variant, and returns the first success. A rejection gives (null, 0) with
    /// the reasons joined in _lastRefreshFailure, but exceptions from SendAsync such as timeouts
    /// still reach the caller.
    /// </summary>
    private async Task<(string? AccessToken, long Lifetime)> TryRefreshAccessTokenAsync(
        CancellationToken ct)
    {
        // Reset first, so a stale reason never survives a refresh that later succeeds.
        _lastRefreshFailure = null;

        // 3CX 20 places the long-lived refresh token in the RefreshTokenCookie HttpOnly
        // cookie and normally does not include refresh_token in the login JSON. The command
        // trace also sends only client_id+grant_type on the challenge endpoint; therefore the
        // cookie is the primary refresh proof and the optional body token is merely a fallback.
        bool hasCookieToken = !string.IsNullOrWhiteSpace(GetRefreshCookieValue());
        bool hasBodyToken = !string.IsNullOrWhiteSpace(_refreshToken);

        // With neither credential, no request is sent and only the reason is recorded.
        if (!hasCookieToken && !hasBodyToken)
        {
            _lastRefreshFailure = "weder RefreshTokenCookie noch refresh_token im gespeicherten Sitzungszustand";
            return (null, 0);
        }

        // Failure texts from each attempted variant are joined with "; " for the re-login message
        // in GetSessionKeyAsync.
        var failures = new List<string>();

        if (hasCookieToken)
        {
            (string? accessToken, long lifetime, string? failure) =
                await TryRefreshVariantAsync(includeRefreshTokenInBody: false, ct)
                    .ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                _lastRefreshFailure = null;
                return (accessToken, lifetime);
            }

            if (!string.IsNullOrWhiteSpace(failure))
            {
                failures.Add("Cookie-Refresh: " + failure);
            }
        }

        if (hasBodyToken)
        {
            (string? accessToken, long lifetime, string? failure) =
                await TryRefreshVariantAsync(includeRefreshTokenInBody: true, ct)
                    .ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                _lastRefreshFailure = null;
                return (accessToken, lifetime);
            }

            if (!string.IsNullOrWhiteSpace(failure))
            {
                failures.Add("Token-Refresh: " + failure);
            }
        }

        _lastRefreshFailure = failures.Count == 0
            ? "Refresh wurde von 3CX nicht akzeptiert"
            : string.Join("; ", failures);

        return (null, 0);
    }

    /// <summary>
    /// Posts a refresh_token grant as form data to the token endpoint. The cookie container
    /// attaches any stored refresh cookie to both variants, and the flag only adds the body token
    /// as well. Rejections are returned as a failure text instead of being thrown.
    /// </summary>
    private async Task<(string? AccessToken, long Lifetime, string? Failure)> TryRefreshVariantAsync(
        bool includeRefreshTokenInBody,
        CancellationToken ct)
    {
        var formFields = new List<KeyValuePair<string, string>>
        {
            new("client_id", "Webclient"),
            new("grant_type", "refresh_token")
        };

        if (includeRefreshTokenInBody)
        {
            if (string.IsNullOrWhiteSpace(_refreshToken))
            {
                // The body variant without a stored token reports a failure without sending a
                // request.
                return (null, 0, "kein gespeicherter refresh_token");
            }

            formFields.Add(new("refresh_token", _refreshToken));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, ResolvePath(ConnectTokenPath))
        {
            Content = new FormUrlEncodedContent(formFields)
        };

        request.Headers.TryAddWithoutValidation("Ngsw-Bypass", "bypass");
        request.Headers.TryAddWithoutValidation("Origin", _baseUri.GetLeftPart(UriPartial.Authority));
        request.Headers.Referrer = ResolvePath("/webclient/");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using HttpResponseMessage response = await SendAsync(request, ct).ConfigureAwait(false);

        // Called before the status check, matching the login path, so a refresh cookie rotated by
        // this response is in the container either way.
        CaptureRefreshCookieFromResponse(response);

        // The body is read before the status check, but a failure reply only contributes its
        // numeric code and name, for example "400 BadRequest".
        string responseJson = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            return (
                null,
                0,
                ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + response.StatusCode);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(responseJson);
            string? accessToken = JsonText(document.RootElement, "access_token");
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return (null, 0, "HTTP 200, aber kein access_token");
            }

            // A rotated refresh token replaces the stored one. Without one in the reply, the
            // previous token is kept.
            _refreshToken = JsonText(document.RootElement, "refresh_token") ?? _refreshToken;
            long lifetime = JsonInteger(document.RootElement, "expires_in") ?? 3600;

            // The new token is stored and persisted right away, so a rotated refresh credential is
            // saved even if opening the MyPhone session fails afterwards.
            RememberAccessToken(accessToken, lifetime);
            SaveSessionSnapshot();

            return (accessToken, lifetime, null);
        }
        catch (JsonException)
        {
            return (null, 0, "ungültige JSON-Antwort von /connect/token");
        }
    }

    /// <summary>
    /// Uses the access token as a Bearer credential to open a new MyPhone session (forceNew is
    /// true) and returns its sessionKey. Errors go through HttpError, so a 401 or 403 arrives as
    /// Authentication or Forbidden, which is what GetSessionKeyAsync's repair path catches.
    /// </summary>
    private async Task<string> CreateMyPhoneSessionAsync(string accessToken, CancellationToken ct)
    {
        using var sessionRequest = new HttpRequestMessage(
            HttpMethod.Post,
            ResolvePath(MyPhoneSessionPath));

        sessionRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        sessionRequest.Headers.TryAddWithoutValidation("Ngsw-Bypass", "bypass");
        sessionRequest.Headers.TryAddWithoutValidation("Origin", _baseUri.GetLeftPart(UriPartial.Authority));
        sessionRequest.Headers.Referrer = ResolvePath("/webclient/");

        var sessionBody = new
        {
            appType = "Webclient",
            appName = "TelefonanlagenAPI-Test",
            forceNew = true
        };

        sessionRequest.Content = new StringContent(
            JsonSerializer.Serialize(sessionBody),
            Encoding.UTF8,
            "application/json");

        using HttpResponseMessage sessionResponse = await SendAsync(sessionRequest, ct)
            .ConfigureAwait(false);
        if (!sessionResponse.IsSuccessStatusCode)
        {
            throw HttpError(sessionResponse, MyPhoneSessionPath);
        }

        string sessionJson = await sessionResponse.Content.ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        try
        {
            using JsonDocument sessionDocument = JsonDocument.Parse(sessionJson);
            string? sessionKey = JsonText(sessionDocument.RootElement, "sessionKey");
            // A reply without a sessionKey counts as an invalid response, not an authentication
            // failure, so it never triggers the refresh-and-retry path.
            if (string.IsNullOrWhiteSpace(sessionKey))
            {
                throw new TelephonyApiException(
                    TelephonyApiError.InvalidResponse,
                    MyPhoneSessionPath,
                    "3CX returned no MyPhone sessionKey.");
            }

            return sessionKey;
        }
        catch (JsonException exception)
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                MyPhoneSessionPath,
                "3CX MyPhone session response is invalid JSON.",
                innerException: exception);
        }
    }

    private void CaptureRefreshCookieFromResponse(HttpResponseMessage response)
    {
        // CookieContainer maintains the cookie automatically. We query it later rather than
        // storing it by hand, which also makes the Set-Cookie value available for /connect/token.
        _ = response;
        _ = GetRefreshCookieValue();
    }

    /// <summary>
    /// Reports whether a refresh could be attempted at all, either from a stored body token or from
    /// a refresh cookie in the container. It does not contact the server.
    /// </summary>
    private bool HasRefreshSession()
    {
        return !string.IsNullOrWhiteSpace(_refreshToken)
               || !string.IsNullOrWhiteSpace(GetRefreshCookieValue());
    }

    // --- Codelogik: Secure session cache ---------------------------------
    private sealed class SessionCache
    {
        public string BaseUrl { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string? RefreshToken { get; set; }
        public string? RefreshTokenCookie { get; set; }
        public List<SavedCookie>? Cookies { get; set; }
        public string? AccessToken { get; set; }
        public DateTimeOffset AccessTokenExpiresAtUtc { get; set; }
        public string? MyPhoneSessionKey { get; set; }
        public DateTimeOffset MyPhoneSessionValidUntilUtc { get; set; }
        public DateTimeOffset SavedAtUtc { get; set; }
    }

    /// <summary>
    /// Serializable form of one Cookie. ExpiresUtc is null for cookies without an expiry time.
    /// </summary>
    private sealed class SavedCookie
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string Path { get; set; } = "/";
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Loads the stored snapshot into the instance fields on the first GetSessionKeyAsync call. A
    /// load failure, a blank result, or a snapshot for another origin or username leaves the state
    /// untouched. A JsonException leaves it untouched too. A CookieException from the fallback
    /// cookie stops the restore after the tokens are set but before _restoredPersistentLogin is.
    /// </summary>
    private void TryRestoreSavedSessionOnce()
    {
        if (_savedSessionLoaded)
        {
            return;
        }

        // Marked before loading, so a failing store is not asked again by later calls.
        _savedSessionLoaded = true;

        if (_sessionStore is null)
        {
            return;
        }

        string? json;
        try
        {
            json = _sessionStore.Load(_connectionId, _sessionStoreScope);
        }
        catch
        {
            // A damaged or temporarily unavailable local store must not make the current
            // live session unusable. Login/session creation below remains the authority.
            return;
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            return;
        }

        try
        {
            var cached = JsonSerializer.Deserialize<SessionCache>(json);
            // Origin and username are compared case-insensitively, which matches the lowercased
            // scope key used to store the snapshot.
            if (cached is null
                || !string.Equals(cached.BaseUrl, _baseUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(cached.Username, _username, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _refreshToken = cached.RefreshToken;
            _accessToken = cached.AccessToken;
            _accessTokenExpiresAt = cached.AccessTokenExpiresAtUtc;
            _sessionKey = cached.MyPhoneSessionKey;
            _sessionRenewAt = cached.MyPhoneSessionValidUntilUtc;
            // Any restored key becomes a one-time candidate that GetSessionKeyAsync tries without
            // checking its renewal time.
            _restoredSessionCandidate = !string.IsNullOrWhiteSpace(_sessionKey);

            bool importedCookie = false;
            if (cached.Cookies is not null)
            {
                foreach (SavedCookie savedCookie in cached.Cookies)
                {
                    // Unnamed cookies, null values from the JSON, and cookies already expired are
                    // skipped. A cookie without an expiry is imported.
                    if (string.IsNullOrWhiteSpace(savedCookie.Name)
                        || savedCookie.Value is null
                        || (savedCookie.ExpiresUtc.HasValue && savedCookie.ExpiresUtc.Value <= DateTimeOffset.UtcNow))
                    {
                        continue;
                    }

                    // A missing domain falls back to the configured host and a missing path to
                    // "/", so the cookie is still sent to this PBX.
                    string domain = string.IsNullOrWhiteSpace(savedCookie.Domain)
                        ? _baseUri.Host
                        : savedCookie.Domain;
                    string path = string.IsNullOrWhiteSpace(savedCookie.Path) ? "/" : savedCookie.Path;

                    // Each cookie is added inside its own try, so one cookie the container refuses
                    // does not stop the rest from importing.
                    try
                    {
                        var cookie = new Cookie(savedCookie.Name, savedCookie.Value, path, domain)
                        {
                            Secure = savedCookie.Secure,
                            HttpOnly = savedCookie.HttpOnly
                        };

                        if (savedCookie.ExpiresUtc.HasValue)
                        {
                            cookie.Expires = savedCookie.ExpiresUtc.Value.UtcDateTime;
                        }

                        _cookies.Add(cookie);
                        importedCookie = true;
                    }
                    catch (CookieException)
                    {
                    }
                }
            }

            // The single saved refresh value is used only when no cookie from the list was
            // imported. It is scoped to the host root as a Secure, HttpOnly cookie.
            if (!importedCookie && !string.IsNullOrWhiteSpace(cached.RefreshTokenCookie))
            {
                var fallbackCookie = new Cookie("RefreshTokenCookie", cached.RefreshTokenCookie, "/", _baseUri.Host)
                {
                    Secure = true,
                    HttpOnly = true
                };
                _cookies.Add(fallbackCookie);
                importedCookie = true;
            }

            // True if the snapshot held any credential, even only a session key. This later turns
            // a failed refresh into the 2FA prompt instead of a silent password login.
            _restoredPersistentLogin = importedCookie
                || !string.IsNullOrWhiteSpace(cached.RefreshTokenCookie)
                || !string.IsNullOrWhiteSpace(cached.RefreshToken)
                || !string.IsNullOrWhiteSpace(cached.AccessToken)
                || !string.IsNullOrWhiteSpace(cached.MyPhoneSessionKey);
        }
        catch (JsonException)
        {
            // Ignore corrupt cache content; the normal login path will repair it.
        }
        catch (CookieException)
        {
            // Ignore incompatible cached cookie metadata; normal login/refresh will rebuild it.
        }
    }

    /// <summary>
    /// Writes the current tokens, cookies and session key to the store. With no store, or when
    /// refresh cookie, refresh token, access token and session key are all blank, nothing is
    /// written, so an existing snapshot is not overwritten with an empty one.
    /// </summary>
    private void SaveSessionSnapshot()
    {
        if (_sessionStore is null)
        {
            return;
        }

        string? refreshCookie = GetRefreshCookieValue();

        if (string.IsNullOrWhiteSpace(refreshCookie)
            && string.IsNullOrWhiteSpace(_refreshToken)
            && string.IsNullOrWhiteSpace(_accessToken)
            && string.IsNullOrWhiteSpace(_sessionKey))
        {
            return;
        }

        var snapshot = new SessionCache
        {
            BaseUrl = _baseUri.GetLeftPart(UriPartial.Authority),
            Username = _username,
            RefreshToken = _refreshToken,
            RefreshTokenCookie = refreshCookie,
            Cookies = SnapshotCookies(),
            AccessToken = _accessToken,
            AccessTokenExpiresAtUtc = _accessTokenExpiresAt,
            MyPhoneSessionKey = _sessionKey,
            MyPhoneSessionValidUntilUtc = _sessionRenewAt,
            SavedAtUtc = DateTimeOffset.UtcNow
        };

        try
        {
            _sessionStore.Save(
                _connectionId,
                _sessionStoreScope,
                JsonSerializer.Serialize(snapshot));
        }
        catch
        {
            // Persisting convenience must not turn a successful PBX operation into a failed one.
        }
    }

    // ------------- Adapter-Wissen: An 3CX angepasst ---------------------
    private List<SavedCookie> SnapshotCookies()
    {
        var result = new List<SavedCookie>();

        try
        {
            // .NET Framework has no GetAllCookies, so the cookies of the origins the Web Client uses are collected.
            foreach (Cookie cookie in new[] { ResolvePath(LoginPath), ResolvePath(ConnectTokenPath), _baseUri }.SelectMany(scope => _cookies.GetCookies(scope).Cast<Cookie>()).Distinct())
            {
                if (string.IsNullOrWhiteSpace(cookie.Name) || cookie.Expired)
                {
                    continue;
                }

                result.Add(new SavedCookie
                {
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Domain = cookie.Domain,
                    Path = cookie.Path,
                    Secure = cookie.Secure,
                    HttpOnly = cookie.HttpOnly,
                    ExpiresUtc = cookie.Expires == DateTime.MinValue
                        ? null
                        : new DateTimeOffset(DateTime.SpecifyKind(cookie.Expires, DateTimeKind.Utc))
                });
            }
        }
        catch
        {
        }

        return result;
    }

    private void ClearSavedSession()
    {
        _restoredPersistentLogin = false;
        _lastRefreshFailure = null;
        _refreshToken = null;
        _accessToken = null;
        _accessTokenExpiresAt = DateTimeOffset.MinValue;
        _sessionKey = null;
        _sessionRenewAt = DateTimeOffset.MinValue;
        _restoredSessionCandidate = false;

        try
        {
            var expiredCookie = new Cookie("RefreshTokenCookie", string.Empty, "/", _baseUri.Host)
            {
                Secure = true, HttpOnly = true,
                Expires = DateTime.UtcNow.AddDays(-1), Expired = true
            };

            _cookies.Add(expiredCookie);
        }
        catch (CookieException)
        {
        }

        try
        {
            _sessionStore?.Save(_connectionId, _sessionStoreScope, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the first non-blank cookie named RefreshTokenCookie (name compared
    /// case-insensitively) visible from the login URL, then the token URL, then the origin. It
    /// returns null when none is found.
    /// </summary>
    private string? GetRefreshCookieValue()
    {
        // The Web Client stores the refresh cookie for its exact path when the login response
        // is received. /connect/token uses the same PBX origin, so query the common origins too.
        Uri[] potentialScopes =
        [
            ResolvePath(LoginPath),
            ResolvePath(ConnectTokenPath),
            _baseUri
        ];

        foreach (Uri scope in potentialScopes)
        {
            // A CookieException for one scope is ignored, so the remaining scopes are still
            // checked.
            try
            {
                foreach (Cookie cookie in _cookies.GetCookies(scope))
                {
                    if (string.Equals(cookie.Name, "RefreshTokenCookie", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(cookie.Value))
                    {
                        return cookie.Value;
                    }
                }
            }
            catch (CookieException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the authentication error for a rejected login. It uses only the HTTP code, a
    /// "Status"/"status" field from the body and whether a non-null TwoFactorAuth property is
    /// present, never the raw body. If the body is not JSON, only the HTTP code remains.
    /// </summary>
    private static async Task<TelephonyApiException> CreateWebClientLoginErrorAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        string? status = null;
        bool twoFactorHint = false;

        try
        {
            string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(body))
            {
                using JsonDocument document = JsonDocument.Parse(body);
                status = JsonText(document.RootElement, "Status")
                         ?? JsonText(document.RootElement, "status");

                // Any non-null TwoFactorAuth value, whatever its content, adds the hint to enter a
                // current 2FA code.
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("TwoFactorAuth", out JsonElement twoFactor) &&
                    twoFactor.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
                {
                    twoFactorHint = true;
                }
            }
        }
        catch (JsonException)
        {
            // Keep the actual PBX response secret and provide only the safe HTTP status.
        }

        string reason = status is null ? string.Empty : " 3CX status: " + status + ".";
        if (twoFactorHint)
        {
            reason += " 2FA information was returned; enter a current 2FA code if the account requires it.";
        }

        return new TelephonyApiException(
            TelephonyApiError.Authentication,
            LoginPath,
            $"3CX {LoginPath}: HTTP {(int)response.StatusCode}.{reason} " +
            "The Web Client user login was rejected before recording access was attempted. " +
            "Check username/password and the current 2FA code if enabled.",
            (int)response.StatusCode);
    }

    /// <summary>
    /// Encodes the list request by hand as protobuf. Inner messages are built first because each
    /// one is written into its parent with a length prefix. Example with offset 0 and page size 80:
    /// the paging part starts 0x28 0x00 0x30 0x50, the three empty filter fields give 0x0A 0x00
    /// 0x12 0x00 0x1A 0x00, and the envelope begins 0x08 0xB8 0x01 followed by the key 0xC2 0x0B
    /// for field 184.
    /// </summary>
    private static byte[] BuildRecordingListRequest(int offset, int pageSize)
    {
        if (offset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // Limiting the page size to ServerBatchSize keeps the request consistent with the
        // short-batch end test in LoadAllRecordingsAsync.
        if (pageSize < 1 || pageSize > ServerBatchSize)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }

        // Request body: protobuf top-level 184 containing empty search/sort descriptors,
        // offset = field 5, take/page size = field 6 and selected display mode = 0.
        // This matches the official Web Client request observed for the recordings table.
        var filter = new List<byte>(6);
        WriteBytesField(filter, 1, []);
        WriteBytesField(filter, 2, []);
        WriteBytesField(filter, 3, []);

        var takePaging = new List<byte>(24);
        WriteVarintField(takePaging, 5, (ulong)offset);
        WriteVarintField(takePaging, 6, (ulong)pageSize);
        WriteBytesField(takePaging, 9, filter.ToArray());
        WriteVarintField(takePaging, 10, 0);
        WriteBytesField(takePaging, 11, []);

        var envelope = new List<byte>(32);
        WriteVarintField(envelope, 1, 184);
        WriteBytesField(envelope, 184, takePaging.ToArray());
        return envelope.ToArray();
    }

    /// <summary>
    /// Decodes the first field 234 of the reply and treats each field 1 inside it as one row. A row
    /// needs a varint ID (field 1) and a start timestamp (field 3). The end time (field 4) is
    /// optional, and fields 5 are the parties. Any malformed row fails the whole batch instead of
    /// being skipped.
    /// </summary>
    private static IReadOnlyList<WebRecording> ParseRecordingList(byte[] data, string extension)
    {
        if (!TryGetLengthDelimitedField(data, 234, out ReadOnlyMemory<byte> result))
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                "MyPhone recordings",
                "3CX response does not contain the expected recordings envelope (protobuf field 234). The Web Client protocol may have changed.");
        }

        var recordings = new List<WebRecording>();

        foreach (ReadOnlyMemory<byte> rowMemory in GetLengthDelimitedFields(result.Span, 1))
        {
            ReadOnlySpan<byte> row = rowMemory.Span;

            if (!TryGetVarintField(row, 1, out ulong id) || id > long.MaxValue)
            {
                throw new TelephonyApiException(
                    TelephonyApiError.InvalidResponse,
                    "MyPhone recordings",
                    "Recording entry has no valid ID.");
            }

            if (!TryGetLengthDelimitedField(row, 3, out ReadOnlyMemory<byte> startMemory))
            {
                throw new TelephonyApiException(
                    TelephonyApiError.InvalidResponse,
                    "MyPhone recordings",
                    "Recording entry has no valid start timestamp.");
            }

            DateTimeOffset startedAt = ParseTimestamp(startMemory.Span);
            DateTimeOffset? endedAt = TryGetLengthDelimitedField(row, 4, out ReadOnlyMemory<byte> endMemory)
                ? ParseTimestamp(endMemory.Span)
                : null;

            List<Party> parties = GetLengthDelimitedFields(row, 5)
                .Select(memory => ParseParty(memory.Span))
                .ToList();

            // The own party is the first one that matches the extension. The other party is the
            // first one that does not match, falling back to the first party overall, so a row
            // listing only the own extension shows that party as the other side. With no parties,
            // both are null.
            Party? ourParty = parties.FirstOrDefault(party => party.MatchesExtension(extension));
            Party? otherParty = parties.FirstOrDefault(party => !party.MatchesExtension(extension))
                                ?? parties.FirstOrDefault();

            // Falls back to the configured extension when no party matches. With a blank extension
            // no party ever matches, so the line name is null.
            string? lineName = ourParty?.BestLine ?? (string.IsNullOrWhiteSpace(extension) ? null : extension);
            string? otherName = otherParty?.BestDisplay;

            recordings.Add(new WebRecording((long)id, startedAt, endedAt, otherName, lineName));
        }

        return recordings.AsReadOnly();
    }

    /// <summary>
    /// Reads the string fields 3 to 6 and, from an optional nested field 7, the string fields 2, 3
    /// and 5. Missing or blank fields become null through GetUtf8Field.
    /// </summary>
    private static Party ParseParty(ReadOnlySpan<byte> data)
    {
        string? dn = GetUtf8Field(data, 3);
        string? number = GetUtf8Field(data, 4);
        string? display = GetUtf8Field(data, 5);
        string? alternate = GetUtf8Field(data, 6);

        string? userExtension = null;
        string? firstName = null;
        string? lastName = null;

        if (TryGetLengthDelimitedField(data, 7, out ReadOnlyMemory<byte> user))
        {
            firstName = GetUtf8Field(user.Span, 2);
            lastName = GetUtf8Field(user.Span, 3);
            userExtension = GetUtf8Field(user.Span, 5);
        }

        return new Party(dn, number, display, alternate, userExtension, firstName, lastName);
    }

    /// <summary>
    /// Decodes a protobuf-style timestamp: varint seconds in field 1 are required, and nanoseconds
    /// in field 2 are optional and default to 0. Negative int64 seconds arrive as values above
    /// long.MaxValue and are rejected, so times before 1970 fail. Example: 10 s with 250 ns gives
    /// the epoch plus 10 s and 2 ticks, since nanoseconds are truncated to 100 ns ticks.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(ReadOnlySpan<byte> data)
    {
        if (!TryGetVarintField(data, 1, out ulong seconds) || seconds > long.MaxValue)
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                "MyPhone recordings",
                "Invalid protobuf timestamp seconds.");
        }

        // The return value is ignored because a missing field leaves nanoseconds at 0, which is a
        // valid value.
        TryGetVarintField(data, 2, out ulong nanoseconds);
        if (nanoseconds > 999_999_999)
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                "MyPhone recordings",
                "Invalid protobuf timestamp nanoseconds.");
        }

        try
        {
            // FromUnixTimeSeconds throws for seconds beyond year 9999. The catch below turns that
            // into an InvalidResponse error.
            DateTimeOffset value = DateTimeOffset.FromUnixTimeSeconds((long)seconds);
            return value.AddTicks((long)(nanoseconds / 100UL));
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                "MyPhone recordings",
                "Recording timestamp is out of range.",
                innerException: exception);
        }
    }

    /// <summary>
    /// Walks an entire message and copies out every length-delimited value whose field number
    /// matches. Each key holds the field in its upper bits and the wire type in its low three bits,
    /// so 0x0A is field 1, wire 2. Malformed bytes anywhere in the buffer throw, even after a match
    /// has been found.
    /// </summary>
    private static IReadOnlyList<ReadOnlyMemory<byte>> GetLengthDelimitedFields(
        ReadOnlySpan<byte> data,
        int wantedField)
    {
        var values = new List<ReadOnlyMemory<byte>>();
        int index = 0;

        while (index < data.Length)
        {
            if (!TryReadVarint(data, ref index, out ulong key))
            {
                throw BadWire();
            }

            // A field number above int.MaxValue makes the checked cast throw OverflowException
            // instead of BadWire.
            int field = checked((int)(key >> 3));
            int wire = (int)(key & 0x07);

            if (wire == 2)
            {
                // The bound is written as index > Length - length rather than index + length >
                // Length, so a huge declared length cannot overflow the sum.
                if (!TryReadVarint(data, ref index, out ulong length)
                    || length > int.MaxValue
                    || index > data.Length - (int)length)
                {
                    throw BadWire();
                }

                int start = index;
                index += (int)length;
                if (field == wantedField)
                {
                    // ToArray copies the bytes, so the returned memory stays valid after the span
                    // it came from is gone.
                    values.Add(data.Slice(start, (int)length).ToArray());
                }
            }
            else
            {
                SkipValue(data, ref index, wire);
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the first matching value. The whole message is still validated, because
    /// GetLengthDelimitedFields builds its full list first.
    /// </summary>
    private static bool TryGetLengthDelimitedField(
        ReadOnlySpan<byte> data,
        int wantedField,
        out ReadOnlyMemory<byte> value)
    {
        foreach (ReadOnlyMemory<byte> item in GetLengthDelimitedFields(data, wantedField))
        {
            value = item;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Returns the first varint with the wanted field number and stops there. A field with the same
    /// number but another wire type is skipped, not matched. Example: in 0x08 0x96 0x01, field 1
    /// reads as 150.
    /// </summary>
    private static bool TryGetVarintField(ReadOnlySpan<byte> data, int wantedField, out ulong value)
    {
        int index = 0;

        while (index < data.Length)
        {
            if (!TryReadVarint(data, ref index, out ulong key))
            {
                throw BadWire();
            }

            int field = checked((int)(key >> 3));
            int wire = (int)(key & 0x07);

            if (wire == 0)
            {
                if (!TryReadVarint(data, ref index, out ulong item))
                {
                    throw BadWire();
                }

                if (field == wantedField)
                {
                    value = item;
                    return true;
                }
            }
            else
            {
                SkipValue(data, ref index, wire);
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Returns the first matching field as trimmed UTF-8 text. An absent field, or one that is
    /// empty or whitespace after trimming, gives null.
    /// </summary>
    private static string? GetUtf8Field(ReadOnlySpan<byte> data, int wantedField)
    {
        if (!TryGetLengthDelimitedField(data, wantedField, out ReadOnlyMemory<byte> value))
        {
            return null;
        }

        try
        {
            string text = Encoding.UTF8.GetString(value.Span).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (DecoderFallbackException exception)
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                "MyPhone recordings",
                "Invalid UTF-8 text in recording metadata.",
                innerException: exception);
        }
    }

    /// <summary>
    /// Reads a little-endian base-128 varint, 7 bits per byte, where a set high bit means more
    /// bytes follow. Example: 0xAC 0x02 gives 0x2C + (0x02 &lt;&lt; 7) = 300. It returns false on
    /// truncated input or when more than 10 bytes are needed, and index has then already advanced
    /// past the bytes read.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> data, ref int index, out ulong value)
    {
        value = 0;
        int shift = 0;

        // Ten bytes is enough for any 64-bit protobuf varint. Malformed responses terminate safely.
        for (int bytesRead = 0; bytesRead < 10 && index < data.Length; bytesRead++)
        {
            byte current = data[index++];
            value |= (ulong)(current & 0x7F) << shift;
            if ((current & 0x80) == 0)
            {
                return true;
            }

            shift += 7;
        }

        return false;
    }

    /// <summary>
    /// Moves index past one value of the given wire type: a varint for 0, 8 bytes for 1,
    /// length-prefixed bytes for 2, and 4 bytes for 5. Group wire types 3 and 4 and the undefined
    /// types 6 and 7 are treated as malformed.
    /// </summary>
    private static void SkipValue(ReadOnlySpan<byte> data, ref int index, int wire)
    {
        switch (wire)
        {
            case 0:
                if (!TryReadVarint(data, ref index, out _))
                {
                    throw BadWire();
                }

                break;
            case 1:
                if (index > data.Length - 8)
                {
                    throw BadWire();
                }

                index += 8;
                break;
            case 2:
                if (!TryReadVarint(data, ref index, out ulong length)
                    || length > int.MaxValue
                    || index > data.Length - (int)length)
                {
                    throw BadWire();
                }

                index += (int)length;
                break;
            case 5:
                if (index > data.Length - 4)
                {
                    throw BadWire();
                }

                index += 4;
                break;
            default:
                throw BadWire();
        }
    }

    /// <summary>
    /// One shared error for every structural protobuf failure, so callers see a single
    /// InvalidResponse message.
    /// </summary>
    private static TelephonyApiException BadWire()
    {
        return new TelephonyApiException(
            TelephonyApiError.InvalidResponse,
            "MyPhone recordings",
            "Malformed protobuf wire data returned by 3CX.");
    }

    /// <summary>
    /// Writes a key with wire type 0 followed by the value. For example, field 5 with value 0
    /// becomes 0x28 0x00.
    /// </summary>
    private static void WriteVarintField(List<byte> target, int field, ulong value)
    {
        WriteVarint(target, ((ulong)field << 3) | 0);
        WriteVarint(target, value);
    }

    /// <summary>
    /// Writes a key with wire type 2, the byte count and then the bytes. An empty array becomes
    /// just the key and 0x00.
    /// </summary>
    private static void WriteBytesField(List<byte> target, int field, byte[] value)
    {
        WriteVarint(target, ((ulong)field << 3) | 2);
        WriteVarint(target, (ulong)value.Length);
        target.AddRange(value);
    }

    /// <summary>
    /// Emits 7 bits at a time, least significant first, setting the high bit on every byte except
    /// the last. 300 becomes 0xAC 0x02.
    /// </summary>
    private static void WriteVarint(List<byte> target, ulong value)
    {
        while (value >= 0x80)
        {
            target.Add((byte)((value & 0x7F) | 0x80));
            value >>= 7;
        }

        target.Add((byte)value);
    }

    /// <summary>
    /// Accepts only "webrecording:" followed by ASCII digits. NumberStyles.None rejects signs,
    /// whitespace and separators, so "webrecording:42" gives 42 while "webrecording: 42" and
    /// "webrecording:-1" throw.
    /// </summary>
    private static long ParseRecordingId(string value)
    {
        if (value is null
            || !value.StartsWith("webrecording:", StringComparison.Ordinal)
            || !long.TryParse(
                value.AsSpan("webrecording:".Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long id)
            || id < 0)
        {
            throw new ArgumentException(
                "Use the Web Client recording reference returned by GetVisibleRecordingsAsync.");
        }

        return id;
    }

    /// <summary>
    /// Resolves a relative path against the origin and refuses any result with a different scheme,
    /// host or port, or with user info or a fragment. A query string is allowed because the
    /// download URL carries sessionId.
    /// </summary>
    private Uri ResolvePath(string path)
    {
        if (!Uri.TryCreate(_baseUri, path, out Uri? result)
            || result.Scheme != _baseUri.Scheme
            || result.Host != _baseUri.Host
            || result.Port != _baseUri.Port
            || result.UserInfo.Length != 0
            || result.Fragment.Length != 0)
        {
            throw new TelephonyApiException(
                TelephonyApiError.InvalidResponse,
                "Web Client URL",
                "Refusing a URL outside the configured PBX origin.");
        }

        return result;
    }

    /// <summary>
    /// Links the caller's token with the provider lifetime and starts the request timeout. The
    /// caller owns the returned source and must dispose it, and Check makes this throw once the
    /// provider is disposed.
    /// </summary>
    private CancellationTokenSource CreateOperationToken(CancellationToken ct)
    {
        Check();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        operation.CancelAfter(_requestTimeout);
        return operation;
    }

    /// <summary>
    /// Sends one request and returns as soon as the headers arrive. The caller owns the response
    /// and reads the body under its own operation token. A cancellation that neither the caller nor
    /// Dispose asked for means the timeout fired and becomes a Timeout error, while caller or
    /// Dispose cancellation propagates as OperationCanceledException.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct)
    {
        using CancellationTokenSource operation = CreateOperationToken(ct);

        try
        {
            return await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    operation.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
            when (!ct.IsCancellationRequested && !_lifetime.IsCancellationRequested)
        {
            throw new TelephonyApiException(
                TelephonyApiError.Timeout,
                "3CX Web Client",
                "PBX request timed out.",
                innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new TelephonyApiException(
                TelephonyApiError.Transport,
                "3CX Web Client",
                "PBX network/TLS request failed.",
                innerException: exception);
        }
    }

    private static TelephonyApiException HttpError(
        HttpResponseMessage response,
        string operation)
    {
        // 401 and 403 map to Authentication and Forbidden, which are the kinds
        // GetSessionKeyAsync's refresh-and-retry path catches. 404 means the endpoint is
        // unavailable, and 429 means rate limiting.
        TelephonyApiError kind = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => TelephonyApiError.Authentication,
            HttpStatusCode.Forbidden => TelephonyApiError.Forbidden,
            HttpStatusCode.NotFound => TelephonyApiError.EndpointUnavailable,
            (HttpStatusCode)429 => TelephonyApiError.RateLimited,
            _ => TelephonyApiError.Other
        };

        return new TelephonyApiException(
            kind,
            operation,
            $"3CX {operation}: HTTP {(int)response.StatusCode}. This Web Client compatibility path " +
            "may require a fresh user session or may have changed in this 3CX version.",
            (int)response.StatusCode);
    }

    /// <summary>
    /// Reads a property from an object element as text. Strings return their value and numbers
    /// their raw JSON text, so 3600 becomes "3600". Booleans, null, nested values, missing
    /// properties and non-object roots give null.
    /// </summary>
    private static string? JsonText(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(name, out JsonElement property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// Parses JsonText's result as a whole number. An absent property gives null because
    /// long.TryParse fails on null, and "3600.5" also gives null.
    /// </summary>
    private static long? JsonInteger(JsonElement root, string name)
    {
        return long.TryParse(
            JsonText(root, name),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out long value)
            ? value
            : null;
    }

    /// <summary>
    /// Buffers a whole response into memory through CopyLimitedAsync, so the same size limit
    /// applies.
    /// </summary>
    private static async Task<byte[]> ReadAllLimitedAsync(
        Stream source,
        long maxBytes,
        CancellationToken ct)
    {
        using var memory = new MemoryStream();
        await CopyLimitedAsync(source, memory, maxBytes, ct).ConfigureAwait(false);
        return memory.ToArray();
    }

    /// <summary>
    /// Copies in chunks through a pooled buffer and returns the byte count. The test total &gt;
    /// maxBytes - read avoids overflow and allows exactly maxBytes. Example with maxBytes 100:
    /// total 90 plus 10 read is allowed, reaching 100, and one more byte throws. Bytes written
    /// before the throw remain in the destination.
    /// </summary>
    private static async Task<long> CopyLimitedAsync(
        Stream source,
        Stream destination,
        long maxBytes,
        CancellationToken ct)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            long total = 0;

            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (read == 0)
                {
                    return total;
                }

                if (total > maxBytes - read)
                {
                    throw new InvalidDataException("Response exceeds the configured size limit.");
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Keeps only the last path segment of the offered name, after stripping quotes and turning
    /// backslashes into slashes, so "..\\x\\a.wav" becomes "a.wav" on any OS. Unusable names fall
    /// back to "recording-&lt;id&gt;" with .wav for audio/wav and audio/x-wav, .mp3 for audio/mpeg,
    /// and .bin for anything else, such as audio/ogg.
    /// </summary>
    private static string SafeFileName(string? rawName, long id, string contentType)
    {
        string candidate = Path.GetFileName((rawName ?? string.Empty).Trim('"').Replace('\\', '/'));

        if (string.IsNullOrWhiteSpace(candidate)
            || candidate is "." or ".."
            || candidate.Length > 240
            || candidate.Any(char.IsControl)
            || candidate.IndexOfAny([':', '*', '?', '<', '>', '|']) >= 0)
        {
            string extension = contentType.Equals("audio/wav", StringComparison.OrdinalIgnoreCase)
                               || contentType.Equals("audio/x-wav", StringComparison.OrdinalIgnoreCase)
                ? ".wav"
                : contentType.Equals("audio/mpeg", StringComparison.OrdinalIgnoreCase)
                    ? ".mp3"
                    : ".bin";
            candidate = "recording-" + id.ToString(CultureInfo.InvariantCulture) + extension;
        }

        return candidate;
    }

    /// <summary>
    /// Throws ObjectDisposedException once Dispose has run. It is called on entry to the public
    /// methods, inside the session gate, and when each operation token is created.
    /// </summary>
    private void Check()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(ThreeCxWebClientRecordingProvider));
        }
    }

    /// <summary>
    /// Only the first call does anything, because Interlocked.Exchange lets just one caller see the
    /// flag at 0. Cancelling _lifetime before disposing the client makes operations still running
    /// end through cancellation.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _lifetime.Cancel();
        _http.Dispose();
        _sessionKey = null;
    }

    /// <summary>
    /// One parsed row from the server list, before it is converted to the public CallRecordingInfo.
    /// </summary>
    private sealed record WebRecording(
        long Id,
        DateTimeOffset StartedAt,
        DateTimeOffset? EndedAt,
        string? OtherParty,
        string? LineName);

    /// <summary>
    /// Serialised as JSON and then Base64 to form the continuation token. QueryKey ties it to one
    /// query and page size.
    /// </summary>
    private sealed record WebRecordingCursor(string QueryKey, int Offset);

    private sealed record Party(
        string? Dn,
        string? Number,
        string? Display,
        string? Alternate,
        string? UserExtension,
        string? FirstName,
        string? LastName)
    {
        /// <summary>
        /// Compares the extension case-insensitively with Dn, Number and UserExtension. A blank
        /// extension never matches, so every party then counts as the other side.
        /// </summary>
        internal bool MatchesExtension(string extension)
        {
            return !string.IsNullOrWhiteSpace(extension)
                   && (string.Equals(Dn, extension, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(Number, extension, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(UserExtension, extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The own line is the first non-blank value of UserExtension, Dn and Number, trimmed.
        /// </summary>
        internal string? BestLine => FirstNonEmpty(UserExtension, Dn, Number);

        /// <summary>
        /// Prefers Display, then first and last name joined by a space (either alone if the other
        /// is missing), then Number, Dn and Alternate.
        /// </summary>
        internal string? BestDisplay
        {
            get
            {
                string personName = string.Join(
                    " ",
                    new[] { FirstName, LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));

                return FirstNonEmpty(Display, personName, Number, Dn, Alternate);
            }
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or null when every
        /// value is blank.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
        }
    }
}
