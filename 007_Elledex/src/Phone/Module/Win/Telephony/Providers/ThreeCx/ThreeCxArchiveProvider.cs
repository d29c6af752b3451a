/*
 * Provides read-only access to a 3CX archive through its XAPI: it pages call history and
 * recordings with OData filters, finds the recordings linked to a history segment, reads
 * transcript and analysis text, and downloads recording audio. Continuation tokens are base64 JSON
 * cursors. Each cursor is bound to a SHA-256 key built from the connection ID and the initial
 * query, and its stored path must resolve back to the expected endpoint. Call and recording
 * references are opaque "segment:" or "recording:" strings and must carry this adapter's
 * ConnectionId. In UserCredentials mode, listing visible recordings and downloading
 * "webrecording:" references are handed to the Web Client provider. The HTTP client is created on
 * first use.
 */
using System.Threading.Tasks;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Linq;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

/// <summary>Read-only 3CX XAPI archive adapter. No live control or monitor calls are possible here.</summary>
sealed class ThreeCxArchiveProvider : IArchiveProvider
{
    /// <summary>
    /// The next-link validators compare each resolved AbsolutePath to exactly these values, so
    /// changing either one changes which continuation URLs are accepted.
    /// </summary>
    const string HistoryPath = "/xapi/v1/CallHistoryView";
    const string RecordingPath = "/xapi/v1/Recordings";

    /// <summary>
    /// Stays null until Api is first read, which is why Dispose uses a null-conditional call on it.
    /// </summary>
    ThreeCxHttpClient? _api;
    readonly ThreeCxConnectionOptions _options;
    readonly HttpMessageHandler? _handler;
    /// <summary>
    /// This is set only in UserCredentials mode. In that mode GetVisibleRecordingsAsync delegates
    /// to it entirely, and "webrecording:" references can be downloaded.
    /// </summary>
    readonly ThreeCxWebClientRecordingProvider? _webClientRecordings;
    /// <summary>
    /// The first read builds the client with archive authentication and the stored handler, and
    /// later reads reuse that client.
    /// </summary>
    ThreeCxHttpClient Api => _api ??= new(_options, _handler, useArchiveAuthentication: true);
    public string ConnectionId { get; }

    public ThreeCxArchiveProvider(ThreeCxConnectionOptions options) : this(options, null)
    {
    }

    /// <summary>
    /// The handler is stored and passed to the lazily created client rather than used here.
    /// </summary>
    internal ThreeCxArchiveProvider(ThreeCxConnectionOptions options, HttpMessageHandler? handler)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _handler = handler;
        _webClientRecordings = options.ArchiveAuthenticationMode == ThreeCxArchiveAuthenticationMode.UserCredentials
            ? new ThreeCxWebClientRecordingProvider(options)
            : null;
        ConnectionId = options.ConnectionId;
    }

    public async Task<ArchivePage<CallHistoryEntry>> GetCallHistoryAsync(CallHistoryQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // From must be set and Until must be strictly later, so equal bounds are rejected. The
        // filter below is half-open, using ge From and lt Until.
        if (query.From == default || query.Until <= query.From)
            throw new ArgumentException("A valid From/Until interval is required.");
        // Accepts page sizes from 1 through 500 inclusive.
        if (query.PageSize is < 1 or > 500) throw new ArgumentOutOfRangeException(nameof(query.PageSize));
        string filter = $"SegmentStartTime ge {ODataDate(query.From)} and SegmentStartTime lt {ODataDate(query.Until)}";
        if (!string.IsNullOrWhiteSpace(query.LineName))
        {
            // Single quotes are doubled to escape them inside the OData string literal, so O'Neil
            // becomes O''Neil. The trimmed value is matched against either side of the call.
            string safeDnFilter = query.LineName.Trim().Replace("'", "''");
            filter += $" and (SrcDn eq '{safeDnFilter}' or DstDn eq '{safeDnFilter}')";
        }
        // The SegmentId tie-breaker keeps rows with equal start times in a fixed order across
        // $skip pages. $count=true asks for the @odata.count that decides below whether another
        // page exists.
        string initial = $"{HistoryPath}?$filter={Uri.EscapeDataString(filter)}&$orderby=SegmentStartTime%20asc,SegmentId%20asc&$top={query.PageSize.ToString(CultureInfo.InvariantCulture)}&$count=true";
        // The key covers the connection and the full initial query. A token only works when the
        // caller repeats the same query against the same connection.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ConnectionId + "\n" + initial)));
        int consumed = 0;
        string path = initial;
        if (!string.IsNullOrWhiteSpace(query.ContinuationToken))
        {
            // The token comes back from the caller, so its key is compared and its path is
            // validated again before it is requested.
            var cursor = ReadCursor(query.ContinuationToken);
            if (cursor.QueryKey != key || cursor.Consumed < 0 || string.IsNullOrWhiteSpace(cursor.Path))
                throw new ArgumentException("Continuation token belongs to a different connection or query.");
            path = ValidateNextLink(cursor.Path);
            consumed = cursor.Consumed;
        }

        using var response = await Api.GetJsonAsync(path, cancellationToken).ConfigureAwait(false);
        // Each row goes through MapHistory, so a row without a usable SegmentId fails the whole
        // page.
        var rows = (JsonValue.Array(response.RootElement).EnumerateArray()).Select(MapHistory).ToList();
        string? next = JsonValue.NonEmpty(response.RootElement, "@odata.nextLink");
        long? count = JsonValue.Integer(response.RootElement, "@odata.count");
        // The checked addition throws OverflowException instead of wrapping to a negative skip.
        consumed = checked(consumed + rows.Count);
        string? nextPath = null;
        // A server that returned an empty page with a next link would otherwise be followed
        // forever.
        if (rows.Count == 0 && next is not null)
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "History", "Empty page with a continuation link; refusing an endless paging loop.");
        if (rows.Count > 0)
        {
            // A server next link takes priority. Without one, a count of 120 with 100 consumed
            // builds initial plus "&$skip=100". Without a count, a full page is taken to mean more
            // may follow; if the next page comes back empty, no token is returned.
            if (next is not null) nextPath = ValidateNextLink(next);
            else if (count is { } total ? consumed < total : rows.Count == query.PageSize)
                nextPath = initial + "&$skip=" + consumed.ToString(CultureInfo.InvariantCulture);
        }
        // The cursor is serialized to JSON and then base64-encoded. A null token tells the caller
        // there are no more pages.
        string? token = nextPath is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new Cursor(key, nextPath, consumed))));
        return new(rows.AsReadOnly(), token);
    }

    public async Task<ArchivePage<CallRecordingInfo>> GetVisibleRecordingsAsync(RecordingQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Delegation happens before the checks below, so in UserCredentials mode the Web Client
        // provider applies its own validation.
        if (_webClientRecordings is not null)
            return await _webClientRecordings.GetVisibleRecordingsAsync(query, cancellationToken).ConfigureAwait(false);
        if (query.From == default || query.Until <= query.From)
            throw new ArgumentException("A valid From/Until interval is required.");
        if (query.PageSize is < 1 or > 500) throw new ArgumentOutOfRangeException(nameof(query.PageSize));
        string filter = $"StartTime ge {ODataDate(query.From)} and StartTime lt {ODataDate(query.Until)}";
        // Recordings are listed newest first, with Id breaking ties between equal start times.
        string initial = $"{RecordingPath}?$filter={Uri.EscapeDataString(filter)}&$orderby=StartTime%20desc,Id%20desc&$top={query.PageSize.ToString(CultureInfo.InvariantCulture)}&$count=true";
        // The extra "visible-recordings" marker keeps these keys apart from history keys, even for
        // the same connection.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ConnectionId + "\nvisible-recordings\n" + initial)));
        int consumed = 0;
        string path = initial;
        if (!string.IsNullOrWhiteSpace(query.ContinuationToken))
        {
            var cursor = ReadCursor(query.ContinuationToken);
            if (cursor.QueryKey != key || cursor.Consumed < 0 || string.IsNullOrWhiteSpace(cursor.Path))
                throw new ArgumentException("Continuation token belongs to a different connection or recording query.");
            path = ValidateRecordingNextLink(cursor.Path);
            consumed = cursor.Consumed;
        }

        using var response = await Api.GetJsonAsync(path, cancellationToken).ConfigureAwait(false);
        var rows = (JsonValue.Array(response.RootElement).EnumerateArray()).Select(MapRecording).ToList();
        string? next = JsonValue.NonEmpty(response.RootElement, "@odata.nextLink");
        long? count = JsonValue.Integer(response.RootElement, "@odata.count");
        consumed = checked(consumed + rows.Count);
        string? nextPath = null;
        if (rows.Count == 0 && next is not null)
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Recordings", "Empty page with a continuation link; refusing an endless paging loop.");
        if (rows.Count > 0)
        {
            if (next is not null) nextPath = ValidateRecordingNextLink(next);
            else if (count is { } total ? consumed < total : rows.Count == query.PageSize)
                nextPath = initial + "&$skip=" + consumed.ToString(CultureInfo.InvariantCulture);
        }
        string? token = nextPath is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new Cursor(key, nextPath, consumed))));
        return new(rows.AsReadOnly(), token);
    }

    public async Task<IReadOnlyList<CallRecordingInfo>> GetRecordingsAsync(CallReference call, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        CheckConnection(call.ProviderConnectionId);
        // Only "segment:" references from MapHistory parse, and the ID is capped at int.MaxValue.
        long segmentId = ParseId(call.ArchiveCallId, "segment:", int.MaxValue);
        using var history = await Api.GetJsonAsync(
            HistoryPath + "?$filter=" + Uri.EscapeDataString("SegmentId eq " + segmentId.ToString(CultureInfo.InvariantCulture)) + "&$top=2",
            cancellationToken).ConfigureAwait(false);
        var historyRows = JsonValue.Array(history.RootElement).EnumerateArray().ToArray();
        if (historyRows.Length == 0) return [];
        if (historyRows.Length != 1 || RequiredId(historyRows[0], "SegmentId") != segmentId)
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Recordings", "Archive segment ID is ambiguous.");
        bool hasSource = JsonValue.Has(historyRows[0], "SrcRecId");
        bool hasDestination = JsonValue.Has(historyRows[0], "DstRecId");
        // Missing association fields are reported as an error rather than read as "no recordings".
        if (!hasSource || !hasDestination)
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Recordings", "Archive response omitted recording association fields. No empty recording list was assumed.");
        long?[] possibleIds = [JsonValue.Integer(historyRows[0], "SrcRecId"), JsonValue.Integer(historyRows[0], "DstRecId")];
        // Null and negative IDs are dropped and duplicates are merged. Source 7 and destination 7
        // give [7]. Source null and destination -1 give nothing, which returns an empty list.
        long[] ids = possibleIds.Where(id => id is { } value && value >= 0)
            .Select(id => id!.Value).Distinct().ToArray();
        if (ids.Length == 0) return [];
        if (ids.Any(id => id > int.MaxValue)) throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Recordings", "Invalid recording ID.");
        // This builds a predicate such as "Id eq 7 or Id eq 9". With at most two IDs, $top=2
        // covers every match.
        string predicate = string.Join(" or ", ids.Select(id => "Id eq " + id.ToString(CultureInfo.InvariantCulture)));
        using var doc = await Api.GetJsonAsync(
            RecordingPath + "?$filter=" + Uri.EscapeDataString(predicate) + "&$top=2",
            cancellationToken).ConfigureAwait(false);
        var result = new List<CallRecordingInfo>();
        foreach (var row in JsonValue.Array(doc.RootElement).EnumerateArray())
        {
            long id = RequiredId(row, "Id");
            // Any returned row outside the requested IDs fails the call rather than being passed
            // on as this call's recording.
            if (!ids.Contains(id))
                throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Recordings", "The server did not respect the recording filter.");
            result.Add(MapRecording(row));
        }
        return result.AsReadOnly();
    }

    public async Task<ContentResult<CallTranscript>> GetTranscriptAsync(RecordingReference recording, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);
        CheckConnection(recording.ProviderConnectionId);
        // Web Client references have no transcript route here, so they return NotSupported before
        // any request is made.
        if (IsWebClientRecording(recording))
            return new(ContentAvailability.NotSupported, null!,
                "The Web Client recording path exposes the recording list/audio but no documented transcript endpoint. XAPI transcript access may require additional rights.");
        var row = await FindRecordingAsync(recording, cancellationToken).ConfigureAwait(false);
        // A null row means the lookup succeeded but found no match, which is distinct from a
        // lookup error.
        if (row is not { } r) return new(ContentAvailability.NotFound, null!, "Recording metadata was not found in the successful query.");
        string? text = JsonValue.Text(r, "Transcription");
        // Blank text is reported as Unknown, because the response cannot tell an absent transcript
        // apart from one that is withheld.
        return string.IsNullOrWhiteSpace(text)
            ? new(ContentAvailability.Unknown, null!, "No transcript text was returned. The API does not establish whether it is pending, disabled, unavailable or omitted by permissions.")
            : new(ContentAvailability.Available, new CallTranscript(text), null);
    }

    public async Task<ContentResult<CallAnalysis>> GetAnalysisAsync(RecordingReference recording, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);
        CheckConnection(recording.ProviderConnectionId);
        if (IsWebClientRecording(recording))
            return new(ContentAvailability.NotSupported, null!,
                "The Web Client recording path exposes the recording list/audio but no documented analysis endpoint. XAPI analysis access may require additional rights.");
        var row = await FindRecordingAsync(recording, cancellationToken).ConfigureAwait(false);
        if (row is not { } r) return new(ContentAvailability.NotFound, null!, "Recording metadata was not found in the successful query.");
        string? summary = JsonValue.Text(r, "Summary"), sentiment = JsonValue.Text(r, "SentimentScore");
        // The result is Available when either the summary or the sentiment has text.
        return string.IsNullOrWhiteSpace(summary) && string.IsNullOrWhiteSpace(sentiment)
            ? new(ContentAvailability.Unknown, null!, "No analysis was returned; availability cannot be determined.")
            : new(ContentAvailability.Available, new CallAnalysis(summary, sentiment), null);
    }

    public async Task<RecordingDownloadInfo> DownloadRecordingAsync(RecordingReference recording, Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new ArgumentException("Destination stream must be writable.");
        CheckConnection(recording.ProviderConnectionId);
        if (IsWebClientRecording(recording))
        {
            // "webrecording:" references can only be served when the Web Client provider was
            // created, which happens in UserCredentials mode only.
            if (_webClientRecordings is null)
                throw new NotSupportedException("This Web Client recording reference is not available in the configured archive authentication mode.");
            return await _webClientRecordings.DownloadRecordingAsync(recording, destination, cancellationToken).ConfigureAwait(false);
        }
        long id = ParseId(recording.RecordingId, "recording:", int.MaxValue);
        string path = RecordingPath + "/Pbx.DownloadRecording(recId=" + id.ToString(CultureInfo.InvariantCulture) + ")";
        using var response = await Api.GetAsync(path, cancellationToken).ConfigureAwait(false);
        string contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        if (!contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(contentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(contentType, "application/ogg", StringComparison.OrdinalIgnoreCase))
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "DownloadRecording",
                "3CX returned no direct audio/binary payload. Verify this version's download/archive behavior; no URL in the response was followed.");
        // A declared length over the limit is rejected before reading starts. The copy below also
        // receives the same limit.
        if (response.Content.Headers.ContentLength > Api.MaxRecordingBytes)
            throw new InvalidDataException("Recording exceeds the configured download size limit.");
        string? raw = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName;
        // FileNameStar is preferred. Quotes are stripped and backslashes become slashes so that
        // GetFileName drops any directory part, turning "..\x\a.wav" into "a.wav".
        string name = Path.GetFileName((raw ?? string.Empty).Trim('"').Replace('\\', '/'));
        // Unusable names fall back to a generated one, for example "recording-42.bin" for ID 42.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.Length > 240 || name.Any(char.IsControl) || name.IndexOfAny([':', '*', '?', '<', '>', '|']) >= 0)
            name = "recording-" + id.ToString(CultureInfo.InvariantCulture) + ".bin";
        // Reading and copying the body run under the token from CreateOperationToken, which is
        // built from the caller's token.
        using var cts = Api.CreateOperationToken(cancellationToken);
        using var source = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        long copied = await ThreeCxHttpClient.CopyLimitedAsync(source, destination, Api.MaxRecordingBytes, cts.Token).ConfigureAwait(false);
        return new(name, contentType, copied);
    }

    /// <summary>
    /// Returns null when the server finds no row, and throws when the result is not exactly the
    /// requested ID.
    /// </summary>
    async Task<JsonElement?> FindRecordingAsync(RecordingReference recording, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(recording);
        CheckConnection(recording.ProviderConnectionId);
        long id = ParseId(recording.RecordingId, "recording:", int.MaxValue);
        using var doc = await Api.GetJsonAsync(
            RecordingPath + "?$filter=" + Uri.EscapeDataString("Id eq " + id.ToString(CultureInfo.InvariantCulture)) + "&$top=2", ct).ConfigureAwait(false);
        var rows = JsonValue.Array(doc.RootElement).EnumerateArray().ToArray();
        if (rows.Length == 0) return null;
        if (rows.Length != 1 || RequiredId(rows[0], "Id") != id)
            throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Recordings", "The recording lookup did not return the requested unique ID.");
        // The clone is needed because the document is disposed when this method returns.
        return rows[0].Clone();
    }

    /// <summary>
    /// Every mapped recording advertises audio, transcript and analysis capabilities, whatever the
    /// row actually contains.
    /// </summary>
    CallRecordingInfo MapRecording(JsonElement row)
    {
        long id = RequiredId(row, "Id");
        return new(
            new RecordingReference(ConnectionId, "recording:" + id.ToString(CultureInfo.InvariantCulture)),
            JsonValue.Date(row, "StartTime"), JsonValue.Date(row, "EndTime"), JsonValue.Boolean(row, "IsArchived"))
        { Capabilities = RecordingCapabilities.Audio | RecordingCapabilities.Transcript | RecordingCapabilities.Analysis };
    }

    /// <summary>
    /// Missing caller numbers become empty strings, while the raw Src and Dst values may stay null.
    /// The last argument is always true.
    /// </summary>
    CallHistoryEntry MapHistory(JsonElement row) =>
        new(new CallReference(ConnectionId, "segment:" + RequiredId(row, "SegmentId").ToString(CultureInfo.InvariantCulture)),
            JsonValue.NonEmpty(row, "SrcCallerNumber", "SrcDn") ?? string.Empty, JsonValue.NonEmpty(row, "DstCallerNumber", "DstDn") ?? string.Empty,
            JsonValue.NonEmpty(row, "SrcDn"), JsonValue.NonEmpty(row, "DstDn"), JsonValue.Date(row, "SegmentStartTime"),
            JsonValue.Date(row, "SegmentEndTime"), JsonValue.Boolean(row, "CallAnswered"), true);

    /// <summary>
    /// Relative forms are normalized before resolving. "?$skip=50" gets HistoryPath prefixed, and a
    /// bare "CallHistoryView?…" gets "/xapi/v1/" prefixed. Only the path and query are returned, so
    /// any host in an absolute link is not kept.
    /// </summary>
    string ValidateNextLink(string path)
    {
        if (path.StartsWith("?", StringComparison.Ordinal)) path = HistoryPath + path;
        if (!path.StartsWith("/", StringComparison.Ordinal) && !Uri.TryCreate(path, UriKind.Absolute, out _))
            path = "/xapi/v1/" + path;
        Uri uri = Api.ResolvePath(path);
        if (uri.AbsolutePath != HistoryPath)
            throw new ArgumentException("Continuation URL is not a history endpoint.");
        return uri.PathAndQuery;
    }

    /// <summary>
    /// Applies the same normalization as ValidateNextLink, but requires the recordings endpoint.
    /// </summary>
    string ValidateRecordingNextLink(string path)
    {
        if (path.StartsWith("?", StringComparison.Ordinal)) path = RecordingPath + path;
        if (!path.StartsWith("/", StringComparison.Ordinal) && !Uri.TryCreate(path, UriKind.Absolute, out _))
            path = "/xapi/v1/" + path;
        Uri uri = Api.ResolvePath(path);
        if (uri.AbsolutePath != RecordingPath)
            throw new ArgumentException("Continuation URL is not a recordings endpoint.");
        return uri.PathAndQuery;
    }

    static Cursor ReadCursor(string token)
    {
        // The length is checked before base64 decoding, capping tokens at 32K characters.
        if (token.Length > 32 * 1024) throw new ArgumentException("Continuation token is too large.");
        // A JSON null is turned into FormatException so that every malformed token surfaces as the
        // same ArgumentException.
        try { return JsonSerializer.Deserialize<Cursor>(Convert.FromBase64String(token)) ?? throw new FormatException(); }
        catch (Exception ex) when (ex is FormatException or JsonException) { throw new ArgumentException(
            "Invalid continuation token.", nameof(token)); }
    }

    /// <summary>
    /// Converts the value to UTC and writes it with seven fractional-second digits and a literal Z,
    /// unquoted, as an OData date-time literal.
    /// </summary>
    static string ODataDate(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    static long RequiredId(JsonElement row, string field)
    {
        long? value = JsonValue.Integer(row, field);
        // A missing or negative ID throws rather than being mapped to a default value.
        return value is null or < 0
            ? throw new TelephonyApiException(TelephonyApiError.InvalidResponse, "Archive", "Required numeric archive ID is missing.")
            : value.Value;
    }

    void CheckConnection(string id)
    {
        // The comparison is ordinal and exact, so a reference from another adapter instance with a
        // different ConnectionId is rejected.
        if (id != ConnectionId) throw new ArgumentException("Reference belongs to another PBX connection.");
    }

    static long ParseId(string? value, string prefix, long max)
    {
        // NumberStyles.None rejects signs and whitespace, so "segment:42" gives 42, while
        // "segment:+5" and "segment: 5" throw.
        if (value is null || !value.StartsWith(prefix, StringComparison.Ordinal) || !long.TryParse(value.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out long id) || id is < 0 || id > max)
            throw new ArgumentException("Use the opaque reference returned by this archive adapter, not a live CallId.");
        return id;
    }

    /// <summary>
    /// Only the "webrecording:" prefix decides this. The ConnectionId is checked separately by the
    /// callers.
    /// </summary>
    static bool IsWebClientRecording(RecordingReference recording) =>
        recording.RecordingId.StartsWith("webrecording:", StringComparison.Ordinal);

    public void Dispose()
    {
        // Each member is disposed only if it was created. _api is still null if no request was
        // ever made.
        _webClientRecordings?.Dispose();
        _api?.Dispose();
    }
    /// <summary>
    /// Consumed counts the rows delivered so far and is used as the next $skip when the server
    /// sends no next link.
    /// </summary>
    sealed record Cursor(string QueryKey, string Path, int Consumed);
}
