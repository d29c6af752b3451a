/*
 * Wraps the TAPI 3 COM API. It activates the TAPI object on a dedicated STA thread, subscribes
 * this instance as its event sink, and registers call notifications on each audio-capable address
 * that accepts one of three registration modes. Incoming events become TapiCallEventArgs, with
 * caller, called and call ids taken from the first call-info string that can be read, and are
 * raised through CallStateChanged. IsInitialized becomes true only when at least one line
 * registered. Dial places outgoing calls on the first line or on a named registered line, and
 * Dispose unadvises the sink and shuts TAPI down.
 */
using System.Runtime.InteropServices;
using Interop.TAPI3Lib;
using Elledex.Extensions;

namespace Elledex.Module.Win.Controllers;

public class TapiCallEventArgs : EventArgs
{
    public string? CallerId { get; init; }
    public string? CalledId { get; init; }
    public string? CallId { get; init; }
    public string? LineName { get; init; }
    /// <summary>
    /// Set in local time when the args object is built, not taken from TAPI.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public CallState State { get; init; }
}

public class TapiManager : IDisposable, ITTAPIEventNotification
{
    private ITTAPI? _tapi;
    /// <summary>
    /// Connection-point cookie from Advise. Zero means no sink was registered, which Dispose checks
    /// before calling Unadvise.
    /// </summary>
    private int _tapiCookie;
    private const string CLSID_TAPI = "21D6D48E-A88B-11D0-83DD-00AA003CCABD";

    public event EventHandler<TapiCallEventArgs>? CallStateChanged;
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Verbose implies basic: Info ranks above Warning, so any level that enables LogVerbose also
    /// enables LogBasic.
    /// </summary>
    internal static bool LogBasic => ElledexTracing.TraceLevel >= System.Diagnostics.TraceLevel.Warning;
    internal static bool LogVerbose => ElledexTracing.TraceLevel >= System.Diagnostics.TraceLevel.Info;

    /// <summary>
    /// Holds only addresses whose notification registration succeeded. Dial and GetAvailableLines
    /// work from this list, and IsInitialized depends on its count.
    /// </summary>
    private readonly List<(ITAddress Address, string Name)> _lines = new();

    public void InitializeTapiInStaThread()
    {
        var thread = new Thread(() =>
        {
            try
            {
                Initialize();
                // Runs a message loop on this thread after setup. It keeps the background thread
                // alive and pumps the messages through which the STA TAPI object delivers its
                // events to Event.
                System.Windows.Forms.Application.Run();
            }
            catch (Exception ex) { if (LogBasic) ex.Save(); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread so it does not keep the process alive at exit.
        thread.IsBackground = true;
        thread.Start();
    }

    public void Initialize()
    {
        try
        {
            Type type = Type.GetTypeFromCLSID(new Guid(CLSID_TAPI), true)!;
            _tapi = (ITTAPI?)Activator.CreateInstance(type)!;
            _tapi!.Initialize();
            // Only call-notification and call-state events are requested, the two kinds that Event
            // handles.
            _tapi.EventFilter = (int)(TAPI_EVENT.TE_CALLNOTIFICATION | TAPI_EVENT.TE_CALLSTATE);
            RegisterEventSink();

            foreach (var addr in EnumerateAddresses())
            {
                string name = "(unknown)";
                // A failing AddressName read leaves the placeholder, so the address is still
                // processed and logged.
                try { name = addr.AddressName; } catch { }

                // Skip addresses that explicitly don't support audio.
                if (addr is ITMediaSupport mSup)
                {
                    // If the audio query itself throws, the address is kept and goes on to
                    // registration.
                    try
                    {
                        if (!mSup.QueryMediaType(TapiConstants.TAPIMEDIATYPE_AUDIO))
                        {
                            if (LogBasic) new Exception($"TAPI: '{name}' unterstützt kein Audio – übersprungen").Save();
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                // Determine MediaTypes bitmask for this address.
                // Query the address's own supported types (most reliable); fall back to AUDIO.
                int mediaType = TapiConstants.TAPIMEDIATYPE_AUDIO;
                // The address's full MediaTypes mask is used, so registration covers every media
                // type it reports. Audio alone is used only when that read fails or the address
                // lacks the media support interface.
                if (addr is ITMediaSupport mediaSupport)
                {
                    try
                    {
                        mediaType = mediaSupport.MediaTypes;
                        if (LogBasic) new Exception($"TAPI: '{name}' meldet MediaTypes=0x{mediaType:X8}").Save();
                    }
                    catch (Exception ex)
                    {
                        if (LogVerbose) new Exception($"TAPI: '{name}' MediaTypes-Abfrage fehlgeschlagen, nutze Fallback 0x{mediaType:X8}: {ex.Message}").Save();
                    }
                }

                if (TryRegisterCallNotifications(addr, name, mediaType))
                    _lines.Add((addr, name));
            }

            // Zero registered lines leaves IsInitialized false, which makes TapiController dispose
            // this manager after its 30-second wait.
            IsInitialized = _lines.Count > 0;
            if (LogBasic) new Exception($"TAPI: Initialisierung abgeschlossen – {_lines.Count} Leitung(en) registriert: {string.Join(", ", _lines.Select(l => l.Name, true))}").Save();
        }
        catch (Exception ex) { if (LogBasic) ex.Save(); }
    }

    private void RegisterEventSink()
    {
        var cpc = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)_tapi!;
        var iid = typeof(ITTAPIEventNotification).GUID;
        cpc.FindConnectionPoint(ref iid, out var cp);
        // Advise registers this object as an ITTAPIEventNotification sink so TAPI calls Event. The
        // cookie is kept for Unadvise in Dispose.
        cp.Advise(this, out _tapiCookie);
    }

    private bool TryRegisterCallNotifications(ITAddress addr, string addressName, int mediaType)
    {
        // Try monitor first (least invasive – doesn't claim ownership).
        // Then owner-only, then both.
        var strategies = new[]
        {
            (monitor: true,  owner: false, label: "monitor"),
            (monitor: false, owner: true,  label: "owner"),
            (monitor: true,  owner: true,  label: "monitor+owner"),
        };
        // Every attempt uses the same priority. The first mode that does not throw wins, and later
        // modes are not tried.
        const int priority = 1;
        foreach (var (doMonitor, doOwner, label) in strategies)
        {
            try
            {
                _tapi!.RegisterCallNotifications(addr, doMonitor, doOwner, mediaType, priority);
                if (LogBasic) new Exception($"TAPI: '{addressName}' erfolgreich registriert ({label}, mediaType=0x{mediaType:X8})").Save();
                return true;
            }
            catch (COMException comEx)
            {
                if (LogVerbose) new Exception($"TAPI: '{addressName}' Registrierung ({label}, mediaType=0x{mediaType:X8}) fehlgeschlagen, HRESULT=0x{comEx.ErrorCode:X8}").Save();
            }
            catch (Exception ex)
            {
                if (LogVerbose) new Exception($"TAPI: '{addressName}' Registrierung ({label}, mediaType=0x{mediaType:X8}) fehlgeschlagen: {ex.Message}").Save();
            }
        }

        if (LogBasic) new Exception($"TAPI: '{addressName}' – alle Registrierungsversuche fehlgeschlagen, Leitung wird übersprungen").Save();
        return false;
    }

    private IEnumerable<ITAddress> EnumerateAddresses()
    {
        var enumAddr = _tapi!.EnumerateAddresses();
        if (enumAddr == null) yield break;

        uint fetched = 0;
        // Addresses are fetched one at a time, and enumeration stops when none was returned or the
        // returned one is null. The sequence is lazy, so each Next call runs as Initialize's loop
        // advances.
        while (true)
        {
            fetched = 0;
            enumAddr.Next(1, out var addr, ref fetched);
            if (fetched == 0 || addr == null) yield break;
            yield return addr;
        }
    }

    public IEnumerable<string> GetAvailableLines() => _lines.Select(l => l.Name, true);

    public bool Dial(string number, string? lineName = null)
    {
        try
        {
            if (_lines.Count == 0) return false;
            // Without a name, the first registered line is used. A name is matched
            // case-insensitively; if none matches, FirstOrDefault yields the default tuple whose
            // Address is null, the next call throws, and the method returns false.
            var addr = (lineName != null ? _lines.FirstOrDefault(l => l.Name.Equals(lineName, StringComparison.OrdinalIgnoreCase)) : _lines[0]).Address;
            // Connect(false) connects asynchronously, so true means the call was started, not that
            // it was answered.
            addr.CreateCall(number, TapiConstants.LINEADDRESSTYPE_PHONENUMBER, TapiConstants.TAPIMEDIATYPE_AUDIO).Connect(false);
            return true;
        }
        catch (Exception ex) { ex.Save(); return false; }
    }

    public void Event(TAPI_EVENT TapiEvent, object pEvent)
    {
        if (TapiEvent == TAPI_EVENT.TE_CALLNOTIFICATION)
        {
            // Exceptions in either branch are caught so nothing is thrown back into the COM event
            // callback.
            try
            {
                var cn = (ITCallNotificationEvent)pEvent;
                var info = cn.Call;
                // Each id takes the first call-info string that is readable and non-null, in the
                // order shown, so the caller id may end up null.
                var callerId = Safe(info, CALLINFO_STRING.CIS_CALLERIDNUMBER)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLINGPARTYID)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLERIDNAME);
                var calledId = Safe(info, CALLINFO_STRING.CIS_CALLEDIDNUMBER)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLEDPARTYFRIENDLYNAME)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLEDIDNAME);
                // Without a displayable address or calling party id, the call id is a fresh GUID,
                // so events of one call may then carry different CallIds.
                var callId = Safe(info, CALLINFO_STRING.CIS_DISPLAYABLEADDRESS)
                          ?? Safe(info, CALLINFO_STRING.CIS_CALLINGPARTYID)
                          ?? Guid.NewGuid().ToString();

                if (LogVerbose) new Exception($"TAPI CallNotification: State={info.CallState}, Leitung={info.Address?.AddressName} | CallerId={callerId} | CalledId={calledId}").Save();

                // A new-call notification takes its state from the call object, while the
                // call-state branch below uses the state carried by the event.
                CallStateChanged?.Invoke(this, new TapiCallEventArgs
                {
                    CallerId = callerId,
                    CalledId = calledId,
                    CallId   = callId,
                    LineName = info.Address?.AddressName,
                    State    = MapCallState(info.CallState)
                });
            }
            catch (Exception ex) { if (LogBasic) ex.Save(); }
        }
        else if (TapiEvent == TAPI_EVENT.TE_CALLSTATE)
        {
            try
            {
                var cs = (ITCallStateEvent)pEvent;
                var info = cs.Call;
                var callerId = Safe(info, CALLINFO_STRING.CIS_CALLERIDNUMBER)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLINGPARTYID)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLERIDNAME);
                    
                // Writes all seven call-info strings, each read through Safe, so a verbose trace
                // shows every candidate behind the chosen ids.
                if (LogVerbose) new Exception($"TAPI CallState: {cs.State}, Leitung: {info.Address?.AddressName} | CIS_CALLERIDNUMBER={Safe(info, CALLINFO_STRING.CIS_CALLERIDNUMBER)} | CIS_CALLINGPARTYID={Safe(info, CALLINFO_STRING.CIS_CALLINGPARTYID)} | CIS_CALLERIDNAME={Safe(info, CALLINFO_STRING.CIS_CALLERIDNAME)} | CIS_CALLEDIDNUMBER={Safe(info, CALLINFO_STRING.CIS_CALLEDIDNUMBER)} | CIS_CALLEDPARTYFRIENDLYNAME={Safe(info, CALLINFO_STRING.CIS_CALLEDPARTYFRIENDLYNAME)} | CIS_CALLEDIDNAME={Safe(info, CALLINFO_STRING.CIS_CALLEDIDNAME)} | CIS_DISPLAYABLEADDRESS={Safe(info, CALLINFO_STRING.CIS_DISPLAYABLEADDRESS)}").Save();

                var calledId = Safe(info, CALLINFO_STRING.CIS_CALLEDIDNUMBER)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLEDPARTYFRIENDLYNAME)
                            ?? Safe(info, CALLINFO_STRING.CIS_CALLEDIDNAME);
                var callId = Safe(info, CALLINFO_STRING.CIS_DISPLAYABLEADDRESS)
                          ?? Safe(info, CALLINFO_STRING.CIS_CALLINGPARTYID)
                          ?? Guid.NewGuid().ToString();

                CallStateChanged?.Invoke(this, new TapiCallEventArgs
                {
                    CallerId = callerId,
                    CalledId = calledId,
                    CallId   = callId,
                    LineName = info.Address?.AddressName,
                    State    = MapCallState(cs.State)
                });
            }
            catch (Exception ex) { if (LogBasic) ex.Save(); }
        }
    }

    private static string? Safe(ITCallInfo call, CALLINFO_STRING info)
    {
        // Any exception from the call-info indexer becomes null, which lets callers chain
        // alternatives with ??.
        try { return call[info]; } catch { return null; }
    }

    /// <summary>
    /// Only six TAPI states are mapped, and CS_INPROGRESS becomes Dialing. Every other state
    /// becomes Unknown, so the Ringback, Proceeding and conference states tested in TapiController
    /// never come from this mapping.
    /// </summary>
    private static CallState MapCallState(CALL_STATE state) => state switch
    {
        CALL_STATE.CS_IDLE         => CallState.Idle,
        CALL_STATE.CS_INPROGRESS   => CallState.Dialing,
        CALL_STATE.CS_CONNECTED    => CallState.Connected,
        CALL_STATE.CS_DISCONNECTED => CallState.Disconnected,
        CALL_STATE.CS_OFFERING     => CallState.Offering,
        CALL_STATE.CS_HOLD         => CallState.OnHold,
        _                          => CallState.Unknown
    };

    public void Dispose()
    {
        try
        {
            // Unadvise runs before Shutdown, and any exception in either is swallowed. _lines and
            // IsInitialized are left as they were.
            if (_tapi != null)
            {
                if (_tapiCookie != 0)
                {
                    var cpc = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)_tapi;
                    var iid = typeof(ITTAPIEventNotification).GUID;
                    cpc.FindConnectionPoint(ref iid, out var cp);
                    cp.Unadvise(_tapiCookie);
                }
                _tapi.Shutdown();
            }
        }
        catch { }
    }
}
