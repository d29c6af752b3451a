/*
 * Polls the 3CX participants endpoint for one extension and turns each snapshot into call events
 * by diffing it against the previous snapshot. New or changed calls raise CallStateChanged, and
 * calls that vanished get a synthesized Ended event. StartAsync runs one poll directly and then
 * starts RunAsync, which repeats the poll on the interval, backs off after failures and updates
 * IsHealthy. _lifecycle serializes start and stop, and _pollGate serializes polls and every access
 * to the snapshot in _last. Errors go through Report, which raises each distinct error key at most
 * once per instance.
 */
using System.Threading.Tasks;
using System.Text.Json;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

internal sealed class ThreeCxLiveCallSource : ICallEventSource, IAsyncDisposable, IConnectionHealth
{
    /// <summary>
    /// Used by EndedTimestamp to tell a call that ended between two ordinary polls from one whose
    /// end was missed during a longer gap.
    /// </summary>
    internal static readonly TimeSpan OutageGap = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 0 means healthy and 1 means the last loop poll failed. Only RunAsync writes it, so a failed
    /// poll called directly by a caller leaves it unchanged.
    /// </summary>
    private int _unhealthy;
    public bool IsHealthy => Volatile.Read(ref _unhealthy) == 0;
    private readonly ThreeCxHttpClient _api;
    private readonly string _extension;
    private readonly TimeSpan _interval;
    /// <summary>
    /// The previous snapshot, keyed by call ID. It is the baseline for change detection and is only
    /// read or replaced while _pollGate is held.
    /// </summary>
    private readonly Dictionary<string, TapiCallEventArgs> _last =
        new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Keys of errors already raised. Nothing removes entries, so each key is reported once for the
    /// lifetime of the instance.
    /// </summary>
    private readonly HashSet<string> _reportedErrors = new(StringComparer.Ordinal);
    private CancellationTokenSource? _run;
    private Task? _loop;
    private int _disposed;

    public string ConnectionId { get; }
    /// <summary>
    /// Becomes false as soon as disposal starts, even while the loop task is still finishing.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _disposed) == 0 && _loop is { IsCompleted: false };
    public event EventHandler<TapiCallEventArgs>? CallStateChanged;
    public event EventHandler<TelephonyErrorEventArgs>? ErrorOccurred;

    public ThreeCxLiveCallSource(ThreeCxConnectionOptions options)
        : this(options, null)
    {
    }

    internal ThreeCxLiveCallSource(
        ThreeCxConnectionOptions options,
        HttpMessageHandler? handler)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.Extension))
        {
            throw new ArgumentException("Extension is required for live events.");
        }
        // The accepted range is 250 ms to 5 minutes, both ends inclusive.
        if (options.PollingInterval < TimeSpan.FromMilliseconds(250) ||
            options.PollingInterval > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(options.PollingInterval));
        }
        _api = new ThreeCxHttpClient(options, handler, false);
        ConnectionId = options.ConnectionId;
        // The trimmed extension is used in the request path, as the fallback line name and in the
        // dn comparison during polling.
        _extension = options.Extension.Trim();
        _interval = options.PollingInterval;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        Check();
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the lock, because disposal may have begun while this
            // call was waiting.
            Check();
            if (IsRunning) return;
            try
            {
                // The first poll sets the baseline and emits events for calls that already exist.
                // Transient errors are reported and the loop still starts. Any other error, or a
                // cancelled start, propagates and no loop is started.
                await PollOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (TelephonyApiException ex) when (IsTransient(ex) && !cancellationToken.IsCancellationRequested)
            {
                Report(ex);
            }
            // This source is not linked to the caller's token. Cancelling the start token
            // therefore does not stop the loop; only StopAsync does.
            _run = new CancellationTokenSource();
            var runToken = _run.Token;
            _loop = Task.Run(() => RunAsync(runToken), CancellationToken.None);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_run != null)
            {
                _run.Cancel();
                try
                {
                    // RunAsync ends by cancellation, either through Task.Delay or through the
                    // break after a cancelled poll. The resulting OperationCanceledException is
                    // expected and swallowed.
                    if (_loop != null) await _loop.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_run.IsCancellationRequested)
                {
                }
                _run.Dispose();
                _run = null;
                _loop = null;
            }
            // Clearing the snapshot means a restart reports every current call as new. Calls that
            // disappear while stopped produce no Ended event.
            await _pollGate.WaitAsync().ConfigureAwait(false);
            try { _last.Clear(); } finally { _pollGate.Release(); }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task PollOnceAsync(CancellationToken cancellationToken = default)
    {
        Check();
        // Initial, loop and external polls all funnel through this gate, so diffs never
        // interleave.
        await _pollGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Check();
            using var document = await _api.GetJsonAsync(
                "/callcontrol/" + Uri.EscapeDataString(_extension) + "/participants",
                cancellationToken).ConfigureAwait(false);
            var root = document.RootElement;
            // The exception is thrown before _last is touched, so the previously known calls are
            // kept rather than ended.
            if (root.ValueKind != JsonValueKind.Array)
            {
                throw new TelephonyApiException(
                    TelephonyApiError.InvalidResponse,
                    "Participants",
                    "Expected a participant array. Existing calls were not marked ended.");
            }
            var current = new Dictionary<string, TapiCallEventArgs>(
                StringComparer.Ordinal);
            foreach (var item in root.EnumerateArray())
            {
                // 3CX listet den Helfer "MakeCall" als eigenen Teilnehmer – er ist
                // kein Telefonat und erzeugt kein eigenes Ereignis.
                if (IsMakeCallHelper(item)) continue;
                // A row without callid falls back to "participant:" plus its id. A row that has
                // neither aborts the whole poll.
                string? callId = JsonValue.NonEmpty(item, "callid");
                if (callId == null)
                {
                    var participantId = JsonValue.NonEmpty(item, "id") ??
                        throw new TelephonyApiException(
                            TelephonyApiError.InvalidResponse,
                            "Participants",
                            "Participant has no stable ID.");
                    callId = "participant:" + participantId;
                }
                string line = JsonValue.NonEmpty(item, "dn") ?? _extension;
                // A row for any other extension aborts the poll, and no events are emitted for
                // that snapshot.
                if (line != _extension)
                {
                    throw new TelephonyApiException(
                        TelephonyApiError.InvalidResponse,
                        "Participants",
                        "Unexpected extension in participant snapshot.");
                }
                var rawState = JsonValue.Text(item, "status");
                var state = MapState(rawState);
                var other = OtherParty(item);
                var participantCallId = JsonValue.NonEmpty(item, "id");
                // Caller, called party and direction are carried over from the previous snapshot.
                // Once inferred, they stay fixed while the state moves on, for example from
                // Ringing to Connected.
                _last.TryGetValue(callId, out var previous);
                var caller = previous?.CallerId ?? string.Empty;
                var called = previous?.CalledId ?? string.Empty;
                var direction = previous?.Direction ?? CallDirection.Unknown;
                // Caller-ID "MakeCall": der Anruf wurde von der eigenen Nebenstelle
                // über die API gewählt, der lokale Nutzer ist also der Anrufer.
                if (string.IsNullOrEmpty(caller) && string.IsNullOrEmpty(called) &&
                    string.Equals(JsonValue.Text(item, "party_caller_id"), "MakeCall", StringComparison.OrdinalIgnoreCase))
                {
                    caller = line;
                    called = DialedParty(item);
                    direction = CallDirection.Outgoing;
                }
                if (string.IsNullOrEmpty(caller) && string.IsNullOrEmpty(called))
                {
                    if (state == CallState.Ringing) { caller = other; called = line; direction = CallDirection.Incoming; }
                    else if (state == CallState.Dialing) { caller = line; called = other; direction = CallDirection.Outgoing; }
                }
                else if (direction == CallDirection.Unknown)
                {
                    if (state == CallState.Ringing) direction = CallDirection.Incoming;
                    else if (state == CallState.Dialing) direction = CallDirection.Outgoing;
                }
                var args = new TapiCallEventArgs
                {
                    CallId = callId,
                    LegId = participantCallId,
                    CallerId = caller,
                    CalledId = called,
                    LineName = line,
                    State = state,
                    Direction = direction,
                    ProviderState = rawState,
                    Timestamp = DateTime.Now
                };
                if (string.IsNullOrEmpty(caller) && string.IsNullOrEmpty(called))
                {
                    PhoneProviderHelper.Log("3CX", "Leere Signalisierung, Status " + rawState);
                }
                // Several participants can share one call ID. The entry with the highest Priority
                // wins, and ties keep the first row. For example, Ringing (3) and Connected (4)
                // collapse to Connected.
                if (!current.TryGetValue(callId, out var existing) ||
                    Priority(state) > Priority(existing.State))
                {
                    current[callId] = args;
                }
            }
            var changes = new List<TapiCallEventArgs>();
            foreach (var now in current.Values)
            {
                // LineName and Timestamp are left out of the comparison, so a call that is merely
                // still present emits nothing.
                if (!_last.TryGetValue(now.CallId, out var before) ||
                    before.State != now.State || before.CallerId != now.CallerId ||
                    before.CalledId != now.CalledId || before.Direction != now.Direction ||
                    before.LegId != now.LegId || before.ProviderState != now.ProviderState)
                {
                    changes.Add(now);
                }
            }
            // A call missing from the new snapshot gets an Ended copy unless its last state was
            // already terminal. Calls last seen as Ended, Failed or Missed disappear silently.
            foreach (var before in _last.Values)
            {
                if (!current.ContainsKey(before.CallId) &&
                    before.State != CallState.Ended &&
                    before.State != CallState.Failed &&
                    before.State != CallState.Missed)
                {
                    var ended = Copy(before);
                    ended.State = CallState.Ended;
                    ended.Timestamp = EndedTimestamp(before.Timestamp, DateTime.Now);
                    changes.Add(ended);
                }
            }
            // The snapshot is replaced before any event is raised, and handlers run while
            // _pollGate is still held.
            _last.Clear();
            foreach (var item in current) _last.Add(item.Key, item.Value);
            foreach (var item in changes) Emit(item);
        }
        finally
        {
            _pollGate.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            // With no failures the delay is the interval. Otherwise it is min(30, 2^min(failures,
            // 5)) seconds: 2 s, 4 s, 8 s and 16 s, then 32 s capped to 30 s. Because the delay
            // comes first, the first loop poll follows the initial poll by one interval.
            await Task.Delay(
                failures == 0
                    ? _interval
                    : TimeSpan.FromSeconds(Math.Min(
                        30, Math.Pow(2, Math.Min(failures, 5)))),
                ct).ConfigureAwait(false);
            try { await PollOnceAsync(ct).ConfigureAwait(false); failures = 0; Volatile.Write(ref _unhealthy, 0); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { failures++; Volatile.Write(ref _unhealthy, 1); Report(ex); }
        }
    }

    private void Emit(TapiCallEventArgs item)
    {
        // Each handler gets its own copy and runs inside its own try. One subscriber's mutation or
        // exception therefore cannot affect the others, and a failure is reported instead of
        // aborting the poll.
        if (CallStateChanged == null) return;
        foreach (EventHandler<TapiCallEventArgs> handler in CallStateChanged.GetInvocationList())
        {
            try { handler(this, Copy(item)); }
            catch (Exception ex) { Report(new InvalidOperationException("A call-event subscriber failed.", ex)); }
        }
    }

    /// <summary>
    /// If the call was last seen 12 s ago, the gap exceeds 5 s and the end is dated to the last
    /// sighting. After a 3 s gap, or if lastSeen lies after now, the current time is used.
    /// </summary>
    internal static DateTime EndedTimestamp(DateTime lastSeen, DateTime now) =>
        lastSeen <= now && now - lastSeen > OutageGap ? lastSeen : now;

    internal static bool IsTransient(TelephonyApiException ex) => ex.Kind is
        TelephonyApiError.Transport or
        TelephonyApiError.Timeout or
        TelephonyApiError.TransientServer or
        TelephonyApiError.RateLimited;

    private void Report(Exception error)
    {
        // Without subscribers it returns before recording the key, so the same error can still be
        // reported once someone subscribes.
        if (ErrorOccurred == null) return;
        // API errors are keyed by kind and operation, and other errors by type and message. A
        // repeated outage of the same kind is therefore raised only the first time.
        string key = error is TelephonyApiException ex
            ? ex.Kind + "|" + ex.Operation
            : error.GetType().FullName + "|" + error.Message;
        lock (_reportedErrors)
        {
            if (!_reportedErrors.Add(key)) return;
        }
        foreach (EventHandler<TelephonyErrorEventArgs> handler in ErrorOccurred.GetInvocationList())
        {
            // Handler exceptions are swallowed, since reporting them through Report would loop
            // back into the same handlers.
            try { handler(this, new TelephonyErrorEventArgs(error)); } catch { }
        }
    }

    private static TapiCallEventArgs Copy(TapiCallEventArgs e) => new()
    {
        CallId = e.CallId, LegId = e.LegId, CallerId = e.CallerId, CalledId = e.CalledId,
        LineName = e.LineName, State = e.State, Direction = e.Direction,
        ProviderState = e.ProviderState, Timestamp = e.Timestamp
    };

    /// <summary>
    /// Terminal states rank 0, so any live participant row outranks them when rows are merged.
    /// </summary>
    private static int Priority(CallState state) => state switch
    {
        CallState.Connected => 4, CallState.Ringing => 3,
        CallState.Dialing => 2, CallState.Unknown => 1, _ => 0
    };

    // Der zum Wählen eingesetzte Helfer der 3CX-API. Erkennbar an
    // PARTY_DN_TYPE "Wroutepoint" und an der DN bzw. dem Caller-Namen "MakeCall".
    private static bool IsMakeCallHelper(JsonElement participant)
    {
        if (string.Equals(JsonValue.Text(participant, "party_dn_type"), "Wroutepoint", StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(JsonValue.Text(participant, "party_dn"), "MakeCall", StringComparison.OrdinalIgnoreCase)
            || string.Equals(JsonValue.Text(participant, "party_caller_name"), "MakeCall", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and lowercases before matching. All hold variants count as Connected, and null or
    /// unrecognised text maps to Unknown.
    /// </summary>
    private static CallState MapState(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "dialing" => CallState.Dialing,
        "ringing" => CallState.Ringing,
        "talking" or "connected" or "up" or "hold" or "held" or "onhold" => CallState.Connected,
        "ended" or "disconnected" => CallState.Ended,
        "failed" => CallState.Failed,
        "missed" => CallState.Missed,
        _ => CallState.Unknown
    };

    private static string OtherParty(JsonElement row)
    {
        // The caller ID is preferred; DialedParty is the fallback.
        var callerId = JsonValue.NonEmpty(row, "party_caller_id");
        if (callerId != null) return callerId;
        return DialedParty(row);
    }

    private static string DialedParty(JsonElement row)
    {
        var dn = JsonValue.NonEmpty(row, "party_dn");
        var dnType = JsonValue.Text(row, "party_dn_type");
        // Router and route-point DNs are not real parties, so party_did is used instead, or an
        // empty string if that is missing too.
        if (dn != null && !dn.Equals("ROUTER", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(dnType, "Routepoint", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(dnType, "Wroutepoint", StringComparison.OrdinalIgnoreCase))
        {
            return dn;
        }
        return JsonValue.NonEmpty(row, "party_did") ?? string.Empty;
    }

    private void Check()
    {
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(ThreeCxLiveCallSource));
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is set first so that concurrent Start and Poll calls fail Check. The HTTP
        // client is disposed before the loop is stopped. StopAsync does no Check, so it still runs
        // here.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _api.Dispose();
        await StopAsync().ConfigureAwait(false);
    }
}
