/*
 * Adapts hub-published klick events into CallStateChanged events for one connection. StartAsync
 * and StopAsync each change the hub subscription once, guarded by an atomic flag. The hub then
 * calls OnKlick, which runs Apply and raises the result. Apply keeps a small per-call table under
 * a lock, resolves direction and state, and suppresses repeats, endings of unknown calls, and
 * outgoing ringing or offering. Nothing is polled; events arrive only while subscribed.
 */
using System.Threading.Tasks;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Agfeo;

/// <summary>
/// Turns received AGFEO <see cref="AgfeoKlickEvent"/>s into <see cref="TapiCallEventArgs"/>.
/// Only delivers state transitions and drops repeated early states of an already connected call.
/// </summary>
internal sealed class AgfeoKlickSource : ICallEventSource, IAsyncDisposable
{
    internal AgfeoKlickSource(string connectionId) => ConnectionId = connectionId;

    public string ConnectionId { get; }

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    public event EventHandler<TapiCallEventArgs>? CallStateChanged;

    public event EventHandler<TelephonyErrorEventArgs>? ErrorOccurred;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Exchange returns the previous flag, so repeated StartAsync calls subscribe only once;
        // StopAsync unsubscribes only once in the same way.
        if (Interlocked.Exchange(ref _running, 1) == 0)
            AgfeoKlickHub.Subscribe(OnKlick);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        if (Interlocked.Exchange(ref _running, 0) != 0)
            AgfeoKlickHub.Unsubscribe(OnKlick);
        // Tracked calls are cleared even when the source was already stopped, so a restart begins
        // with no remembered state.
        lock (_gate)
            _calls.Clear();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The hub pushes events, so polling has nothing to do.
    /// </summary>
    public Task PollOnceAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>Applies one received klick event and reports only transitions.</summary>
    internal void OnKlick(AgfeoKlickEvent e)
    {
        try
        {
            var eventArgs = Apply(e);
            if (eventArgs is not null)
                CallStateChanged?.Invoke(this, eventArgs);
        }
        catch (Exception ex)
        {
            // Errors from Apply or from CallStateChanged handlers go to ErrorOccurred. Exceptions
            // from ErrorOccurred handlers are swallowed so they cannot escape into the hub's
            // multicast invoke, where they would skip the remaining subscribers.
            try { ErrorOccurred?.Invoke(this, new TelephonyErrorEventArgs(ex)); } catch { }
        }
    }

    internal TapiCallEventArgs? Apply(AgfeoKlickEvent e)
    {
        if (!e.HasState)
            return null;
        // The call key is the uid, else the number. With neither, no event is raised.
        var callId = e.Uid ?? e.Number;
        if (string.IsNullOrEmpty(callId))
            return null;
        lock (_gate)
        {
            _calls.TryGetValue(callId, out var tracked);
            // Direction comes from the event's own flag first, then from the remembered call, and
            // defaults to incoming.
            var outgoing = e.Outgoing ?? tracked?.Outgoing ?? false;
            var state = AgfeoKlickEvent.MapState(e.State, outgoing);
            // Drops unmapped states, repeats of the tracked state, and an end for a call that is
            // not tracked. For example, a second "finished" after the first one removed the entry
            // is dropped.
            if (state is null || (tracked is not null && tracked.State == state) || (tracked is null && state == CallState.Ended))
                return null;
            if (tracked is null)
            {
                // At 32 tracked calls the whole table is emptied, rather than evicting a single
                // entry.
                if (_calls.Count >= MaxCalls)
                    _calls.Clear();
                tracked = new Tracked();
                _calls[callId] = tracked;
            }
            // a connected call ignores a repeated dialing/offering state
            if (tracked.State == CallState.Connected && state is CallState.Dialing or CallState.Offering)
                return null;
            tracked.State = state.Value;
            tracked.Outgoing = outgoing;
            // An event with an empty number keeps the number remembered from earlier events.
            if (!string.IsNullOrEmpty(e.Number))
                tracked.Number = e.Number;
            // Example: uid 7 "calling" without outbound is reported as incoming Offering;
            // "connect" is reported as Connected; another "calling" is dropped by the check above;
            // "finished" is reported as Ended.
            var eventArgs = new TapiCallEventArgs
            {
                CallId = callId,
                State = state.Value,
                Direction = outgoing ? CallDirection.Outgoing : CallDirection.Incoming,
                ProviderState = e.State!,
                Timestamp = DateTime.Now,
            };
            if (outgoing)
                eventArgs.CalledId = tracked.Number;
            else
                eventArgs.CallerId = tracked.Number;
            // Ended and Missed remove the entry, so any later end for the same id hits the
            // unknown-call rule.
            if (state is CallState.Ended or CallState.Missed)
                _calls.Remove(callId);
            // ringing and offering of an outgoing call are not reported
            if (outgoing && state is CallState.Ringing or CallState.Offering)
                return null;
            // Outgoing Ringing or Offering is still stored above, even though it is not reported,
            // so repeats of it are also dropped.
            return eventArgs;
        }
    }

    private sealed class Tracked
    {
        internal CallState State;
        internal bool Outgoing;
        internal string Number = string.Empty;
    }

    private const int MaxCalls = 32;
    private readonly object _gate = new();
    private readonly Dictionary<string, Tracked> _calls = new(StringComparer.Ordinal);
    private int _running;
}
