/*
 * Runs a provider connection session repeatedly and tracks whether it is up, and a watchdog ends
 * calls that are left open when a connection health source stays down. PhoneLiveSourceBase repeats
 * RunSessionAsync on a background task until stopped, and waits longer after each failure.
 * Subclasses call SetConnected(true) once a session is up, Raise for call events and ReportError
 * for problems. PhoneOutageWatchdog records the latest event of each call through Observe. A
 * 2-second timer reads IsHealthy, and once the outage has lasted the wait time it emits a
 * synthetic Ended event for each open call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Elledex.Extensions;

namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>
/// Basis fuer Live-Quellen eines Telefon-Providers: fuehrt Verbindungssitzungen in einer
/// Schleife aus und wartet nach wiederholten Fehlern zunehmend laenger.
/// </summary>
internal abstract class PhoneLiveSourceBase : ICallEventSource, IAsyncDisposable, IConnectionHealth {
    /// <summary>
    /// Guards _cts and _loop so that StartAsync and StopAsync always swap them as a pair.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string? _lastError;
    // Skalare (int statt bool/Exception), damit Lesen und Schreiben korrekt atomar sind.
    private int _connected, _failures, _disposed;

    protected PhoneLiveSourceBase(string connectionId, string providerName) {
        if (string.IsNullOrWhiteSpace(connectionId)) throw new ArgumentException("ConnectionId is required.", nameof(connectionId));
        ConnectionId = connectionId;
        ProviderName = providerName;
    }

    /// <summary>Eindeutige Kanal-Kennung (nicht der Provider-Name).</summary>
    public string ConnectionId { get; }

    protected string ProviderName { get; }

    /// <summary>Wartezeit zwischen Verbindungsversuchen.</summary>
    protected virtual TimeSpan RetryDelay => TimeSpan.FromSeconds(10);

    /// <summary>True, solange die Quelle nicht verworfen ist und die Verbindungssitzung steht.</summary>
    public bool IsRunning => Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _connected) != 0;

    /// <summary>True, wenn die aktuelle Verbindungssitzung steht (Grundlage fuer den Watchdog).</summary>
    public bool IsHealthy => Volatile.Read(ref _connected) != 0;

    public event EventHandler<TapiCallEventArgs>? CallStateChanged;
    public event EventHandler<TelephonyErrorEventArgs>? ErrorOccurred;

    public Task StartAsync(CancellationToken cancellationToken = default) {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        lock (_gate) {
            // A second start while the loop is running does nothing. A loop that has finished is
            // replaced. The cancellationToken argument is not passed on, so only StopAsync cancels
            // the loop.
            if (_loop != null && !_loop.IsCompleted) return Task.CompletedTask;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Passing CancellationToken.None means the task always starts, and the loop observes
            // only its own token.
            _loop = Task.Run(() => LoopAsync(token), CancellationToken.None);
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync() {
        CancellationTokenSource? cts;
        Task? loop;
        // The fields are taken and cleared under the lock, but cancellation and the await happen
        // outside it. If the source was never started, cts is null and the method returns.
        lock (_gate) { loop = _loop; cts = _cts; _loop = null; _cts = null; }
        if (cts == null) return;
        try {
            cts.Cancel();
            if (loop != null) await loop.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* erwartet */ }
        finally {
            cts.Dispose();
            // Marks the source as disconnected even when the session ended without calling
            // SetConnected(false) itself.
            SetConnected(false);
        }
    }

    /// <summary>
    /// Does nothing, because this source pushes events through the session instead of being polled.
    /// </summary>
    public Task PollOnceAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async ValueTask DisposeAsync() {
        // The exchange makes disposal run only once. It also sets _disposed before stopping, so
        // IsRunning is already false while StopAsync runs.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await StopAsync().ConfigureAwait(false);
        await OnDisposeAsync().ConfigureAwait(false);
    }

    protected virtual ValueTask OnDisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Eine Verbindungssitzung (Registrieren + Ereignisse bis Trennung) ausfuehren.</summary>
    protected abstract Task RunSessionAsync(CancellationToken cancellationToken);

    protected void SetConnected(bool connected) {
        Volatile.Write(ref _connected, connected ? 1 : 0);
        // A successful connection clears the remembered error and the failure count, so the next
        // failure is reported again and waits only the base delay.
        if (connected) { _lastError = null; Volatile.Write(ref _failures, 0); }
    }

    protected void Raise(TapiCallEventArgs args) {
        // Exceptions thrown by handlers are saved and not passed on, so a bad subscriber cannot
        // end the session.
        try { CallStateChanged?.Invoke(this, args); }
        catch (Exception ex) { ex.Save(); }
    }

    protected void ReportError(Exception error) {
        // An error with the same message as the last one is skipped until a connection succeeds.
        // For example, a timeout that repeats on every retry is reported only once per outage.
        if (string.Equals(_lastError, error.Message, StringComparison.Ordinal)) return;
        _lastError = error.Message;
        try { ErrorOccurred?.Invoke(this, new TelephonyErrorEventArgs(error)); }
        catch (Exception ex) { ex.Save(); }
    }

    private async Task LoopAsync(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            // A session that returns without an error does not count as a failure, so the loop
            // reconnects after RetryDelay.
            try { await RunSessionAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception ex) { ReportError(ex); Interlocked.Increment(ref _failures); }
            finally { SetConnected(false); }
            try {
                // With the default 10 s delay: 0 or 1 failures wait 10 s. 2 failures give factor 2
                // and 20 s, 3 give 40 s, 4 give 80 s, and 5 or more give factor 16 and 160 s. The
                // 300 s cap applies only when RetryDelay is larger, for example 30 s × 16 = 480 s,
                // capped to 300 s.
                var factor = Math.Pow(2, Math.Min(Volatile.Read(ref _failures), 5) - 1);
                await Task.Delay(
                        Volatile.Read(ref _failures) <= 1
                            ? RetryDelay
                            : TimeSpan.FromSeconds(Math.Min(RetryDelay.TotalSeconds * factor, 300)),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }
}

/// <summary>
/// Bereinigt Gespraeche, deren <c>Ended</c>-Ereignis bei einem Ausfall der
/// Provider-Verbindung nicht mehr zugestellt werden kann. Solange die Quelle
/// ununterbrochen gesund ist, bleibt ein Gespraech offen (Ende ungewiss).
/// </summary>
internal sealed class PhoneOutageWatchdog : IDisposable {
    /// <summary>Standard-Wartezeit, wenn kein gueltiger Wert angegeben ist.</summary>
    internal static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MinimumWait = TimeSpan.FromSeconds(5);
    private readonly object _gate = new();
    private readonly IConnectionHealth _health;
    private readonly TimeSpan _wait;
    private readonly System.Action<TapiCallEventArgs> _emitEnded;
    /// <summary>
    /// Keeps the latest event for each open call, keyed by CallId with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, TapiCallEventArgs> _active = new(StringComparer.Ordinal);
    private System.Timers.Timer? _timer;
    /// <summary>
    /// Holds the tick time when the source was first seen unhealthy. It is reset on the first
    /// healthy tick.
    /// </summary>
    private DateTime? _unhealthySince;

    internal PhoneOutageWatchdog(IConnectionHealth health, int waitSeconds, System.Action<TapiCallEventArgs> emitEnded) {
        _health = health;
        // For example, 3 gives the 30 s default, and 5 or more is used as given.
        _wait = ResolveWait(waitSeconds);
        _emitEnded = emitEnded;
    }

    /// <summary>Werte unter der Mindestwartezeit ergeben die Standard-Wartezeit.</summary>
    internal static TimeSpan ResolveWait(int seconds) =>
        seconds >= MinimumWait.TotalSeconds ? TimeSpan.FromSeconds(seconds) : DefaultWait;

    internal void Start() {
        lock (_gate) {
            if (_timer != null) return;
            // Calling Start again while the timer exists does nothing.
            _timer = new System.Timers.Timer(2000) { AutoReset = true };
            _timer.Elapsed += (_, _) => {
                try { Tick(DateTime.Now); }
                catch (Exception ex) { ex.Save(); }
            };
            _timer.Start();
        }
    }

    /// <summary>Call-Events beobachten (Sender ungenutzt).</summary>
    internal void Observe(object? sender, TapiCallEventArgs e) => Observe(e);

    internal void Observe(TapiCallEventArgs e) {
        if (string.IsNullOrEmpty(e.CallId)) return;
        lock (_gate) {
            // Terminal states remove the call. Any other state replaces the stored snapshot, so a
            // synthetic end carries the latest line and caller data.
            if (e.State is CallState.Ended or CallState.Failed or CallState.Missed)
                _active.Remove(e.CallId);
            else
                _active[e.CallId] = e;
        }
    }

    /// <summary>Merkt den Beginn der Stoerung; nach Ablauf der Wartezeit wird das Ende offener Gespraeche synthetisiert.</summary>
    internal void Tick(DateTime now) {
        List<TapiCallEventArgs>? stale = null;
        lock (_gate) {
            if (_health.IsHealthy) { _unhealthySince = null; return; }
            // Example with a 30 s wait and an outage first seen at 10:00:00: ticks before 10:00:30
            // return. A later tick ends the open calls. With no open calls it also returns, but
            // the outage start is kept.
            if ((_unhealthySince ??= now) is { } since && now - since < _wait || _active.Count == 0) return;
            stale = new List<TapiCallEventArgs>(_active.Count);
            foreach (var c in _active.Values)
                stale.Add(new TapiCallEventArgs {
                    CallId = c.CallId, LegId = c.LegId, CallerId = c.CallerId, CalledId = c.CalledId,
                    LineName = c.LineName, Direction = c.Direction, ProviderState = c.ProviderState,
                    State = CallState.Ended, Timestamp = _unhealthySince!.Value
                });
            // Clearing means each call gets at most one synthetic end per outage.
            _active.Clear();
        }
        // The callbacks run after the lock is released, so handlers never run while _gate is held.
        foreach (var ended in stale!) {
            try { _emitEnded(ended); }
            catch (Exception ex) { ex.Save(); }
        }
    }

    public void Dispose() {
        System.Timers.Timer? timer;
        // Tracked calls are dropped without Ended events. The timer is disposed outside the lock.
        lock (_gate) { timer = _timer; _timer = null; _active.Clear(); }
        timer?.Dispose();
    }
}
