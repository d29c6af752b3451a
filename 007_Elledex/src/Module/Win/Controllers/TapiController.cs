/*
 * Keeps one process-wide TAPI connection alive and turns detected calls into files in the folder
 * returned by InComingCallProtocolController.GetIOpenFolderPath. All state is static and guarded
 * by _lock, so every window shares the single TapiManager, and OnFrameAssigned starts it only when
 * UseTAPIProtocol is set. InitializeTapi disposes any old manager, starts a new one and waits in
 * the background for it to report initialized before publishing it. The two-minute timer retries
 * failed starts, and the hourly timer rebuilds the connection while no call is active.
 * OnCallStateChanged filters and de-duplicates call events before writing the caller id.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Extensions;
using Elledex.Phone.Module.Win.Controllers;

namespace Elledex.Module.Win.Controllers;
public class TapiController : MainWinWindowController
{
    private static TapiManager? _tapi;

    public bool IsInitialized => _tapi?.IsInitialized ?? false;

    protected override async void OnFrameAssigned()
    {
        base.OnFrameAssigned();

        if (!GlobalConfig.Instance.UseTAPIProtocol) return;

        lock (_lock)
        {
            if (_tapi == null)
            {
                InitializeTapi();
                StartReconnectTimer();
                StartHourlyReconnectTimer();
            }
        }
    }

    private static void InitializeTapi()
    {
        // Prevents a second start while the background wait of an earlier one is still running.
        // The flag is cleared only when that wait ends or the start throws.
        if (_isInitializing) return;
        _isInitializing = true;

        TapiManager? oldTapi;
        // The field is cleared under the lock, but the old manager is disposed outside it, so Dial
        // and IsInitialized see null rather than a disposed instance.
        lock (_lock)
        {
            oldTapi = _tapi;
            _tapi = null;
        }
        oldTapi?.Dispose();

        try
        {
            var newTapi = new TapiManager();
            newTapi.InitializeTapiInStaThread();

            // Initialization completes on the STA thread, so this polls IsInitialized every 100 ms
            // for up to 30 seconds (about 300 checks) without blocking the caller.
            _ = Task.Run(async () =>
            {
                var timeout = DateTime.UtcNow.AddSeconds(30);
                while (!newTapi.IsInitialized && DateTime.UtcNow < timeout)
                    await Task.Delay(100);

                // On success the handler is attached before the manager is published, and the
                // reconnect timer is paused. On failure the manager is disposed and the timer is
                // re-armed at the two-minute period.
                if (newTapi.IsInitialized)
                {
                    newTapi.CallStateChanged += OnCallStateChanged;
                    lock (_lock) { _tapi = newTapi; }
                    _reconnectTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                }
                else
                {
                    newTapi.Dispose();
                    _reconnectTimer?.Change(_reconnectInterval, _reconnectInterval);
                }

                _isInitializing = false;
            });
        }
        catch (Exception ex)
        {
            ex.Save();
            _isInitializing = false;
        }
    }

    private static string _lastCallerId = "";
    private static DateTime _lastWriteTime;
    private static readonly TimeSpan _cooldown = TimeSpan.FromMinutes(5);
    /// <summary>
    /// True once the current call has been written to the folder or seen as outgoing. Only
    /// Disconnected resets it.
    /// </summary>
    private static bool _currentCallSignaled = false;

    private static System.Threading.Timer? _reconnectTimer;
    private static readonly TimeSpan _reconnectInterval = TimeSpan.FromMinutes(2);

    private static System.Threading.Timer? _hourlyReconnectTimer;

    private static readonly object _lock = new();
    private static volatile bool _isInitializing = false;
    private static volatile bool _hasActiveCall = false;

    private static void StartHourlyReconnectTimer()
    {
        if (_hourlyReconnectTimer != null) return;

        _hourlyReconnectTimer = new System.Threading.Timer(_ =>
        {
            if (_hasActiveCall) return;

            TapiManager? old;
            lock (_lock) { old = _tapi; _tapi = null; }
            old?.Dispose();
            InitializeTapi();
        }, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    private static void StartReconnectTimer()
    {
        if (_reconnectTimer != null) return;

        // Every two minutes TAPI is restarted if no manager is published or it is not initialized.
        // InitializeTapi's own guard drops ticks that overlap a start still running.
        _reconnectTimer = new System.Threading.Timer(_ =>
        {
            lock (_lock)
            {
                if (_tapi == null || !_tapi.IsInitialized)
                    InitializeTapi();
            }
        }, null, _reconnectInterval, _reconnectInterval);
    }

    private static void OnCallStateChanged(object? sender, TapiCallEventArgs e)
    {
        // True for states of a call still in progress. Disconnected, Idle, Unknown and any other
        // unlisted state set it false, which lets the hourly rebuild run again.
        _hasActiveCall = e.State is CallState.Offering
                                 or CallState.Accepted
                                 or CallState.Dialing
                                 or CallState.Ringback
                                 or CallState.Connected
                                 or CallState.Proceeding
                                 or CallState.OnHold
                                 or CallState.Conferenced
                                 or CallState.OnHoldPendingConference
                                 or CallState.OnHoldPendingTransfer;

        var isOffering  = e.State == CallState.Offering;
        var isConnected = e.State == CallState.Connected;

        if (e.State == CallState.Disconnected)
        {
            // Ends the current call so the next Offering or Connected may signal again. The
            // cooldown fields are kept, so the same caller within five minutes is still suppressed
            // on Offering.
            lock (_lock) { _currentCallSignaled = false; }
            if (TapiManager.LogVerbose) new Exception("TAPI: Disconnected – Signal-Flag zurückgesetzt").Save();
            return;
        }

        // Only Offering and Connected can signal. Outgoing states mark the call so that its
        // Connected event is not written; all other states are ignored.
        if (!isOffering && !isConnected)
        {
            if (e.State is CallState.Dialing or CallState.Ringback or CallState.Proceeding)
            {
                lock (_lock) { _currentCallSignaled = true; }
            }
            if (TapiManager.LogVerbose)
                new Exception($"TAPI: CallStateChanged – State={e.State}, CallerId='{e.CallerId}' – kein Offering/Connected, übersprungen").Save();
            return;
        }

        // Trimmed so padded and unpadded forms of the same number match in the cooldown comparison
        // and are written without the spaces.
        var callerId = e.CallerId.IfEmpty("").Trim();

        lock (_lock)
        {
            // For example, an Offering from 123 writes a file and stamps the time. A second
            // Offering from 123 two minutes later is dropped, and one six minutes later is written
            // again. Offering does not look at _currentCallSignaled, so only the cooldown can stop
            // it.
            if (isOffering)
            {
                // TAPI feuert Offering mehrfach pro Anruf – in Cooldown unterdrücken
                if (_lastCallerId == callerId && DateTime.UtcNow - _lastWriteTime < _cooldown)
                {
                    if (TapiManager.LogVerbose) new Exception($"TAPI: Offering von '{callerId}' innerhalb Cooldown unterdrückt").Save();
                    return;
                }
            }

            if (isConnected)
            {
                if (_currentCallSignaled)
                {
                    // Offering hat bereits signalisiert – Connected ist nur der Rückantwort-Event
                    if (TapiManager.LogVerbose) new Exception($"TAPI: Connected für '{callerId}' – Anruf bereits signalisiert, übersprungen").Save();
                    return;
                }
                // Kein Offering empfangen (Anruf kam über bereits offene TAPI-Leitung) – als Fallback signalisieren
                if (TapiManager.LogBasic) new Exception($"TAPI: Connected für '{callerId}' – Fallback-Signalisierung (kein Offering empfangen)").Save();
            }

            _lastCallerId     = callerId;
            _lastWriteTime    = DateTime.UtcNow;
            _currentCallSignaled = true;
        }

        var iOpenFilePath = InComingCallProtocolController.GetIOpenFolderPath();
        // With no folder configured nothing is written, though the call still counts as signaled
        // and stamped above.
        if (iOpenFilePath.IsNotEmptyOrWhiteSpace())
        {
            Directory.CreateDirectory(iOpenFilePath);
            // Each event gets its own randomly named file holding only the trimmed caller id,
            // which may be empty.
            File.WriteAllText(Path.Combine(iOpenFilePath, Path.GetRandomFileName()), callerId);
        }
    }

    protected override void OnDeactivated() => base.OnDeactivated();
    public bool Dial(string number, string? lineName = null)
    {
        try { return _tapi?.Dial(number, lineName) ?? false; }
        catch (Exception ex) { ex.Save(); return false; }
    }
}
