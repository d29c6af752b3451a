/*
 * Combines up to three adapters that share one connection id (a live call event source, an archive
 * and a call control provider) behind a single object. Its capability flags are worked out once in
 * the constructor from which adapters are present and which archive interfaces they implement.
 * Most operations first check the disposed flag, then hand off to the matching adapter or throw
 * NotSupportedException when none fits; transcript and analysis requests instead return a
 * NotSupported result. Operations taking a recording or call reference also reject references
 * whose connection id differs from this one. Disposal runs once, unhooks the live events and then
 * disposes the adapters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>
/// Public façade - the only thing consumers hold. Composes whatever adapters the
/// provider offers; calling an operation the provider cannot perform throws NotSupportedException.
/// </summary>
internal sealed class TelephonyIntegration :
    ITelephonyIntegration, ICallEventSource, IAsyncDisposable, IConnectionHealth
{
    private readonly ICallEventSource? _live;
    private readonly IArchiveProvider? _archive;
    private readonly ICallControlProvider? _callControl;
    /// <summary>
    /// 0 while usable and 1 once disposal has begun; it is set through Interlocked.Exchange and
    /// read through Volatile.Read so that other threads see the change.
    /// </summary>
    private int _disposed;

    public event EventHandler<TapiCallEventArgs>? CallStateChanged;
    public event EventHandler<TelephonyErrorEventArgs>? ErrorOccurred;

    /// <summary>
    /// True when the live adapter believes it has a working connection. Always true
    /// for integrations without a live adapter.
    /// </summary>
    public bool IsHealthy => (_live as IConnectionHealth)?.IsHealthy ?? true;

    public string ConnectionId { get; }

    /// <summary>
    /// True while the integration is not disposed and the live adapter is running; false for archive-only integrations.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _disposed) == 0 && (_live?.IsRunning ?? false);
    public TelephonyCapabilities Capabilities { get; }

    internal TelephonyIntegration(string connectionId, ICallEventSource? live, IArchiveProvider? archive,
        ICallControlProvider? callControl)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
            throw new ArgumentException("ConnectionId is required.");
        if (live is null && archive is null && callControl is null)
            throw new ArgumentException("At least one adapter is required.");
        // Each && pair binds before the ||, so a null adapter skips its comparison; any present
        // adapter must report exactly the same connection id, compared ordinally and so
        // case-sensitively.
        if (live is not null && !string.Equals(live.ConnectionId, connectionId, StringComparison.Ordinal) ||
            archive is not null && !string.Equals(archive.ConnectionId, connectionId, StringComparison.Ordinal) ||
            callControl is not null && !string.Equals(callControl.ConnectionId, connectionId, StringComparison.Ordinal))
            throw new ArgumentException("Adapter ConnectionId does not match the integration.");

        ConnectionId = connectionId;
        _live = live;
        _archive = archive;
        _callControl = callControl;

        // For example, a live adapter plus an archive implementing history and recordings gives
        // LiveEvents | History | Recordings.
        var capabilities = TelephonyCapabilities.None;
        if (_live is not null)
        {
            capabilities |= TelephonyCapabilities.LiveEvents;
            // These handlers are detached in DisposeAsync using the same method groups, which
            // compare equal, so the removal matches.
            _live.CallStateChanged += ForwardCall;
            _live.ErrorOccurred += ForwardError;
        }
        if (_archive is ICallHistoryProvider) capabilities |= TelephonyCapabilities.History;
        if (_archive is ICallRecordingProvider) capabilities |= TelephonyCapabilities.Recordings;
        if (_archive is ICallTranscriptProvider) capabilities |= TelephonyCapabilities.Transcripts;
        if (_archive is ICallAnalysisProvider) capabilities |= TelephonyCapabilities.Analysis;
        if (_callControl is not null) capabilities |= TelephonyCapabilities.CallControl;
        // Action flags reported by the call control adapter are merged in, so flags such as Answer
        // or HangUp appear in Capabilities only when that adapter reports them.
        if (_callControl is ICallActionProvider actions) capabilities |= actions.ActionCapabilities;
        Capabilities = capabilities;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        Check();
        // Archive-only integrations get NotSupportedException here before any adapter is touched.
        return RequireLive().StartAsync(cancellationToken);
    }

    /// <summary>
    /// There is no disposed check here; without a live adapter this completes at once.
    /// </summary>
    public Task StopAsync() => _live?.StopAsync() ?? Task.CompletedTask;

    public Task PollOnceAsync(CancellationToken cancellationToken = default)
    {
        Check();
        return RequireLive().PollOnceAsync(cancellationToken);
    }

    public Task StartCallAsync(CallStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        Check();
        return (_callControl ?? throw new NotSupportedException("Call control is not configured.")).StartCallAsync(request, cancellationToken);
    }

    public Task<ArchivePage<CallHistoryEntry>> GetCallHistoryAsync(CallHistoryQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        Check();
        return RequireArchive<ICallHistoryProvider>().GetCallHistoryAsync(query, cancellationToken);
    }

    public Task<ArchivePage<CallRecordingInfo>> GetVisibleRecordingsAsync(RecordingQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        Check();
        return RequireArchive<ICallRecordingProvider>().GetVisibleRecordingsAsync(query, cancellationToken);
    }

    public Task<IReadOnlyList<CallRecordingInfo>> GetRecordingsAsync(CallReference call, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        // CheckReference performs the disposed check and also requires the reference's
        // ProviderConnectionId to equal this integration's ConnectionId.
        CheckReference(call.ProviderConnectionId);
        return RequireArchive<ICallRecordingProvider>().GetRecordingsAsync(call, cancellationToken);
    }

    public Task<RecordingDownloadInfo> DownloadRecordingAsync(RecordingReference recording,
        Stream destination, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(destination);
        CheckReference(recording.ProviderConnectionId);
        return RequireArchive<ICallRecordingProvider>().DownloadRecordingAsync(recording, destination, cancellationToken);
    }

    public Task<ContentResult<CallTranscript>> GetTranscriptAsync(RecordingReference recording, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);
        CheckReference(recording.ProviderConnectionId);
        // Missing transcript support is reported as a NotSupported result rather than an
        // exception, unlike history and recordings.
        if (_archive is not ICallTranscriptProvider provider)
            return Task.FromResult(new ContentResult<CallTranscript>(ContentAvailability.NotSupported, null,
                "Transcript retrieval is not implemented by this provider."));
        return provider.GetTranscriptAsync(recording, cancellationToken);
    }

    public Task<ContentResult<CallAnalysis>> GetAnalysisAsync(RecordingReference recording, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recording);
        CheckReference(recording.ProviderConnectionId);
        if (_archive is not ICallAnalysisProvider provider)
            return Task.FromResult(new ContentResult<CallAnalysis>(ContentAvailability.NotSupported, null,
                "Analysis retrieval is not implemented by this provider."));
        return provider.GetAnalysisAsync(recording, cancellationToken);
    }

    public Task AnswerAsync(string callId, CancellationToken cancellationToken = default)
    {
        Check();
        // Check runs before RequireAction and RequireCallId, so a disposed integration throws
        // ObjectDisposedException even for a blank call id or an unsupported action.
        return RequireAction(TelephonyCapabilities.Answer).AnswerAsync(RequireCallId(callId), cancellationToken);
    }

    public Task HangUpAsync(string callId, CancellationToken cancellationToken = default)
    {
        Check();
        return RequireAction(TelephonyCapabilities.HangUp).HangUpAsync(RequireCallId(callId), cancellationToken);
    }

    public Task TransferAsync(string callId, string destination, CancellationToken cancellationToken = default)
    {
        Check();
        return RequireAction(TelephonyCapabilities.Transfer).TransferAsync(RequireCallId(callId), destination, cancellationToken);
    }

    public Task SendDigitsAsync(string callId, string digits, CancellationToken cancellationToken = default)
    {
        Check();
        return RequireAction(TelephonyCapabilities.Dtmf).SendDigitsAsync(RequireCallId(callId), digits, cancellationToken);
    }

    private ICallActionProvider RequireAction(TelephonyCapabilities needed)
    {
        // Every bit of the requested flag must be present; a provider reporting only HangUp fails
        // a request for Answer.
        if (_callControl is not ICallActionProvider provider || (provider.ActionCapabilities & needed) != needed)
            throw new NotSupportedException($"This provider does not support {needed}.");
        return provider;
    }

    private static string RequireCallId(string callId)
    {
        if (!string.IsNullOrWhiteSpace(callId)) return callId;
        throw new ArgumentException("A call reference is required.", nameof(callId));
    }
    private ICallEventSource RequireLive() => _live ?? throw new NotSupportedException("Live events are not configured.");

    /// <summary>
    /// The archive is cast to the requested interface at call time, and an archive lacking it leads
    /// to NotSupportedException naming that interface.
    /// </summary>
    private T RequireArchive<T>() where T : class =>
        _archive as T ?? throw new NotSupportedException($"This provider does not implement {typeof(T).Name}.");

    private void CheckReference(string id)
    {
        Check();
        if (!string.Equals(id, ConnectionId, StringComparison.Ordinal))
            throw new ArgumentException("Reference belongs to a different PBX connection.");
    }
    private void Check()
    {
        if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(TelephonyIntegration));
    }

    /// <summary>
    /// Re-raises the event with this integration as sender, so subscribers see the façade rather
    /// than the adapter.
    /// </summary>
    private void ForwardCall(object? sender, TapiCallEventArgs e) => CallStateChanged?.Invoke(this, e);
    private void ForwardError(object? sender, TelephonyErrorEventArgs e) => ErrorOccurred?.Invoke(this, e);

    public async ValueTask DisposeAsync()
    {
        // Exchange returns the prior value, so only the first caller proceeds and later or
        // concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The archive is disposed in the finally block even when disposing the live or call
        // control adapter throws.
        try
        {
            if (_live is not null)
            {
                _live.CallStateChanged -= ForwardCall;
                _live.ErrorOccurred -= ForwardError;
                await _live.DisposeAsync().ConfigureAwait(false);
            }
            // When one object serves as both live source and call control, it is disposed only
            // once.
            if (_callControl is not null && !ReferenceEquals(_callControl, _live))
                await _callControl.DisposeAsync().ConfigureAwait(false);
        }
        finally { _archive?.Dispose(); }
    }
}
