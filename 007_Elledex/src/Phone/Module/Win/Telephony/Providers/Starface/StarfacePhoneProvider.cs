/*
 * Connects the phone module to a STARFACE PBX through XML-RPC calls on its UCI interface.
 * StarfacePhoneProvider checks the settings, builds the endpoint URL with credentials and runs a
 * login/logout test; Create hands back one StarfaceUciClient for both live call events and call
 * control. The client logs in once per session, then polls call ids and call states and turns
 * changes into call events. Polling, dialling and call commands share one semaphore, so only one
 * RPC is in flight at any time.
 */
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Diagnostics;
using System.Net.Http;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Starface;

/// <summary>
/// Its own type lets the code below tell a fault reply apart: polling skips it for that one call,
/// while dialling and commands rethrow it unchanged instead of reporting an unknown outcome.
/// </summary>
internal sealed class StarfaceFaultException(string code) : InvalidOperationException("XML-RPC-Aufruf abgelehnt (Fehlercode " + code + ").");

/// <summary>Starface PBX via the UCI-over-XML-RPC POST client.</summary>
public sealed class StarfacePhoneProvider : IPhoneProvider
{
    /// <summary>
    /// Used as the display name and as the fallback connection id given to
    /// PhoneProviderHelper.ConnectionId.
    /// </summary>
    internal const string ConnectionIdDefault = "Starface";
    public PhoneProviderType Type => PhoneProviderType.Starface;
    public string DisplayName => ConnectionIdDefault;

    /// <summary>
    /// Only the shared settings are checked here; the per-user fields are checked by
    /// ValidateUserConfig.
    /// </summary>
    public bool IsConfigured(PhoneProviderConfig cfg) => cfg.IsActive && !string.IsNullOrWhiteSpace(cfg.Url);

    /// <summary>
    /// Returns an error text or null. Whitespace counts as missing, and PhoneId is not required.
    /// </summary>
    public string? ValidateUserConfig(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
        => string.IsNullOrWhiteSpace(userCfg.UserName) || string.IsNullOrWhiteSpace(userCfg.Password) || string.IsNullOrWhiteSpace(userCfg.Extension)
            ? "Für Starface sind Benutzername, Passwort und Nebenstelle erforderlich."
            : null;

    /// <summary>
    /// Nothing is validated here, but CreateEndpoint throws InvalidDataException on a bad URL or
    /// missing credentials. The one-second poll interval lies inside the client's accepted range of
    /// 500 to 10000 ms.
    /// </summary>
    public ITelephonyIntegration? Create(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        var connectionId = PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault);
        var client = new StarfaceUciClient(
            connectionId,
            StarfaceUciClient.CreateEndpoint(cfg.Url!, userCfg.UserName!, userCfg.Password!, cfg.AuthMode),
            (userCfg.Extension ?? string.Empty).Trim(),
            (userCfg.PhoneId ?? string.Empty).Trim(),
            TimeSpan.FromSeconds(1),
            null);
        // The same client object fills two argument slots, since it implements the live-source
        // base and both control interfaces.
        return new TelephonyIntegration(connectionId, client, null, client);
    }

    public async Task TestAsync(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        // Validation runs outside the try block, so its message reaches the user without the
        // connection-test prefix.
        var validation = ValidateUserConfig(cfg, userCfg);
        if (validation is not null)
        {
            throw new UserFriendlyException(validation);
        }

        try
        {
            var endpoint = StarfaceUciClient.CreateEndpoint(cfg.Url!, userCfg.UserName!, userCfg.Password!, cfg.AuthMode);
            // The client is disposed when the test ends, and it owns the HttpClient it created.
            await using var client = new StarfaceUciClient(PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault), endpoint, userCfg.Extension!.Trim(),
                (userCfg.PhoneId ?? string.Empty).Trim(), TimeSpan.FromSeconds(1), null);
            // The 15-second limit covers only the login; the logout inside TestLoginAsync uses its
            // own 5-second token.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await client.TestLoginAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Every failure, including a bad URL from CreateEndpoint, is rethrown as one
            // user-facing message.
            throw new UserFriendlyException("Verbindungstest fehlgeschlagen:"+Environment.NewLine+PhoneProviderHelper.SafeMessage(exception));
        }
    }
}

/// <summary>Persistent STARFACE User-CTI session: login and call-state polling.</summary>
internal sealed class StarfaceUciClient : PhoneLiveSourceBase, ICallControlProvider, ICallActionProvider
{
    /// <summary>
    /// _phoneId may be empty; _extension is always non-blank and becomes the local number of every
    /// decoded call.
    /// </summary>
    private readonly StarfaceXmlRpc _rpc; private readonly string _extension; private readonly string _phoneId;
    private readonly TimeSpan _pollInterval; private readonly HttpClient? _ownHttp;
    /// <summary>
    /// The gate serializes all RPCs. _previous holds the last event per call id and lives on across
    /// sessions, because RunSessionAsync only takes a reference to it.
    /// </summary>
    private readonly SemaphoreSlim _rpcGate = new(1, 1); private readonly Dictionary<string, TapiCallEventArgs> _previous = new(StringComparer.Ordinal);

    /// <summary>
    /// A caller may pass send (url, body, token to response text) in place of HTTP; both range
    /// limits are inclusive.
    /// </summary>
    internal StarfaceUciClient(string connectionId, string endpoint, string extension, string phoneId, TimeSpan pollInterval,
        Func<string, string, CancellationToken, Task<string>>? send = null) : base(connectionId, "Starface")
    {
        if (string.IsNullOrWhiteSpace(extension)) throw new ArgumentException("Nebenstelle fehlt.", nameof(extension));
        if (pollInterval < TimeSpan.FromMilliseconds(500) || pollInterval > TimeSpan.FromSeconds(10)) throw new ArgumentException(
            "Abfrageintervall muss zwischen 500 und 10000 ms liegen.", nameof(pollInterval));
        _extension = extension; _phoneId = phoneId; _pollInterval = pollInterval;
        // With redirects off, a 3xx answer counts as non-success and PostAsync throws instead of
        // posting the credential URL somewhere else.
        if (send is null) { var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) }; _ownHttp = http; send = (url, body, ct) => PostAsync(http, url, body, ct); }
        _rpc = new(endpoint, send);
    }
    /// <summary>
    /// Only the HttpClient built in the constructor is disposed; an injected send delegate is not
    /// owned.
    /// </summary>
    protected override async ValueTask OnDisposeAsync() { _ownHttp?.Dispose(); await Task.CompletedTask.ConfigureAwait(false); }
    /// <summary>
    /// Sends the body as UTF-8 text/xml. Any non-2xx status becomes an IOException with the numeric
    /// code, e.g. 302 gives "(302)".
    /// </summary>
    private static async Task<string> PostAsync(HttpClient http, string url, string body, CancellationToken cancellationToken) { using var content = new StringContent(body, System.Text.Encoding.UTF8, "text/xml"); using var response = await http.PostAsync(url, content, cancellationToken).ConfigureAwait(false); if (!response.IsSuccessStatusCode) throw new IOException("STARFACE-UCI-Transportfehler ("+((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture)+")."); return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// If the login throws, no logout is tried; logout failures are ignored.
    /// </summary>
    internal async Task TestLoginAsync(CancellationToken cancellationToken) { await LoginAsync(cancellationToken).ConfigureAwait(false); await LogoutQuietlyAsync().ConfigureAwait(false); }
    /// <summary>
    /// Only a boolean true counts as success; false, null or any other value is a rejected login.
    /// </summary>
    private async Task LoginAsync(CancellationToken cancellationToken) { if (await _rpc.InvokeAsync("connection.login", cancellationToken).ConfigureAwait(false) is not true) throw new InvalidOperationException("STARFACE-UCI-Anmeldung abgelehnt."); }
    /// <summary>
    /// Its own 5-second token lets the logout run even when the session token is already cancelled,
    /// as it is in the finally block.
    /// </summary>
    private async Task LogoutQuietlyAsync() { try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)); await _rpc.InvokeAsync("connection.logout", timeout.Token).ConfigureAwait(false); } catch { /* best effort */ } }

    protected override async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        // The login holds the gate. If it throws, the outer try is never entered, so
        // SetConnected(true) and the logout never happen.
        var previous = _previous; await _rpcGate.WaitAsync(cancellationToken).ConfigureAwait(false); try { await LoginAsync(cancellationToken).ConfigureAwait(false); } finally { _rpcGate.Release(); } try
        {
            // The stopwatch starts at login, so the first keepAlive goes out about 15 seconds
            // later.
            SetConnected(true); var heartbeat = Stopwatch.StartNew();
            while (!cancellationToken.IsCancellationRequested)
            {
                // Rebuilt each round; only calls whose state reply is a dictionary are added.
                var states = new Dictionary<string, Dictionary<string, object?>>(StringComparer.Ordinal);
                await _rpcGate.WaitAsync(cancellationToken).ConfigureAwait(false); try
                {
                    await KeepAliveAsync(heartbeat, cancellationToken).ConfigureAwait(false);
                    foreach (var id in await GetCallIdsAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // A call whose state fetch faults is left out of states, so a call tracked
                        // before is reported as Ended in this round.
                        try { if (await _rpc.InvokeAsync("call.getCallState", cancellationToken, id).ConfigureAwait(false) is Dictionary<string, object?> state) states.Add(id, state); }
                        catch (StarfaceFaultException) { /* transient per-call */ }
                    }
                } finally { _rpcGate.Release(); }
                // Raises only when state, direction, caller or callee changes: two identical
                // CONNECTED polls raise once. A null decode leaves the stored entry alone.
                foreach (var item in states) { previous.TryGetValue(item.Key, out var old); var call = DecodeCall(item.Key, item.Value, old); if (call is null) continue; previous[item.Key] = call; if (old is null || old.State != call.State || old.Direction != call.Direction || old.CallerId != call.CallerId || old.CalledId != call.CalledId) Raise(call); }
                // Calls no longer listed are dropped. The keys are copied first because entries
                // are removed while looping. A call already Ended through HANGUP raises nothing
                // more; any other call is marked Ended and raised.
                foreach (var id in previous.Keys.ToArray().Where(id => !states.ContainsKey(id))) { var call = previous[id]; previous.Remove(id); if (call.State == CallState.Ended) continue; call.State = CallState.Ended; call.Timestamp = DateTime.Now; Raise(call); }
                // The delay follows the RPC work, so one round takes the RPC time plus the
                // interval.
                await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs on cancellation and on any error from keepAlive, the id list or decoding.
            SetConnected(false); await LogoutQuietlyAsync().ConfigureAwait(false);
        }
    }

    private async Task KeepAliveAsync(Stopwatch heartbeat, CancellationToken cancellationToken)
    {
        // Sends a keepAlive at most once per 15000 ms.
        if (heartbeat.ElapsedMilliseconds < 15000) return;
        if (await _rpc.InvokeAsync("connection.keepAlive", cancellationToken).ConfigureAwait(false) is not true)
        {
            // This exception ends the polling loop and so the session.
            throw new IOException("STARFACE-UCI-Sitzung beendet, es wird neu verbunden.");
        }

        // Restarted only after a confirmed keepAlive.
        heartbeat.Restart();
    }

    private async Task<List<string>> GetCallIdsAsync(CancellationToken cancellationToken)
    {
        // The reply must be a list of non-blank strings; an empty list passes because Any is false
        // on it.
        if (await _rpc.InvokeAsync("call.getCallIds", cancellationToken).ConfigureAwait(false) is not List<object?> raw || raw.Any(value => value is not string text || string.IsNullOrWhiteSpace(text)))
        {
            throw new InvalidDataException("Ungültige STARFACE-Gesprächsliste.");
        }

        var ids = raw.Cast<string>().ToList();
        // For example, ["a","a"] has one distinct id against a count of two, so it is rejected.
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
        {
            throw new InvalidDataException("Doppelte STARFACE-Gesprächsreferenz.");
        }

        return ids;
    }

    /// <summary>Guarded dial with persistent login, serialized RPC and honest outcome.</summary>
    public async Task StartCallAsync(CallStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The number is normalized before the connection check.
        var number = PhoneProviderHelper.NormalizeDialNumber(request.Destination);
        if (!IsRunning) throw new InvalidOperationException("Starface ist nicht über UCI verbunden.");
        await _rpcGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            object? result;
            // Arguments are the number, the phone id (possibly empty) and an empty string. Any
            // failure other than a fault or the caller's own cancellation becomes
            // PhoneDialOutcomeUnknownException, because the call may already have been placed; an
            // HTTP timeout surfaces as OperationCanceledException without that token cancelled, so
            // it is wrapped too.
            try { result = await _rpc.InvokeAsync("call.placeCallWithPhone", cancellationToken, number, _phoneId, string.Empty).ConfigureAwait(false); }
            catch (StarfaceFaultException) { throw; }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            { throw new PhoneDialOutcomeUnknownException("Starface", exception); }
            // The returned call id only confirms the dial; it is not stored or returned.
            if (result is not string callId || callId.Length == 0)
            {
                throw new InvalidOperationException("Starface hat den Wählauftrag nicht bestätigt. Status vor Wiederholung prüfen.");
            }
        }
        finally
        {
            _rpcGate.Release();
        }
    }

    /// <summary>
    /// One flag for each of the four command methods below.
    /// </summary>
    public TelephonyCapabilities ActionCapabilities
        => TelephonyCapabilities.Answer | TelephonyCapabilities.HangUp | TelephonyCapabilities.Transfer | TelephonyCapabilities.Dtmf;

    public Task AnswerAsync(string callId, CancellationToken cancellationToken = default) => CommandAsync("accept", callId, cancellationToken, callId, _phoneId);
    /// <summary>
    /// Hangup alone requires a true reply; the other commands ignore what comes back.
    /// </summary>
    public async Task HangUpAsync(string callId, CancellationToken cancellationToken = default) { if (await CommandAsync("hangupCall", callId, cancellationToken, callId).ConfigureAwait(false) is not true) throw new InvalidOperationException("Starface hat das Auflegen nicht bestätigt."); }
    public Task TransferAsync(string callId, string destination, CancellationToken cancellationToken = default) => CommandAsync("forward", callId, cancellationToken, callId, PhoneProviderHelper.NormalizeDialNumber(destination));
    public Task SendDigitsAsync(string callId, string digits, CancellationToken cancellationToken = default) => CommandAsync("playDtmf", callId, cancellationToken, callId, PhoneProviderHelper.NormalizeDtmf(digits));

    /// <summary>
    /// callId is checked apart from args, which become the RPC parameters of "call." plus method.
    /// Inside the gate the current id list is fetched, so a stale id is refused before the command
    /// is sent; faults and errors are mapped the same way as in StartCallAsync.
    /// </summary>
    private async Task<object?> CommandAsync(string method, string? callId, CancellationToken cancellationToken, params string[] args)
    {
        if(!IsRunning)throw new InvalidOperationException("Starface ist nicht über UCI verbunden."); await _rpcGate.WaitAsync(cancellationToken).ConfigureAwait(false); try { if(string.IsNullOrWhiteSpace(callId)||!(await GetCallIdsAsync(cancellationToken).ConfigureAwait(false)).Contains(callId))throw new InvalidOperationException("Die Starface-Gesprächsreferenz ist unbekannt oder abgelaufen."); try { return await _rpc.InvokeAsync("call."+method,cancellationToken,args).ConfigureAwait(false);}
            catch(StarfaceFaultException){throw;}
            catch(Exception exception)when(exception is not OperationCanceledException||!cancellationToken.IsCancellationRequested){throw new PhoneDialOutcomeUnknownException("Starface "+method,exception);} } finally{_rpcGate.Release();}
    }

    internal TapiCallEventArgs? DecodeCall(string id, Dictionary<string, object?> data, TapiCallEventArgs? old)
    {
        var state=Value(data,"state");
        // Direction comes from the boolean caller field, then from the previous event, then from
        // the state; with none of these the call is ignored.
        bool outgoing;
        if(data.TryGetValue("caller", out var rawCaller) && rawCaller is bool flag)outgoing=flag; // UCI caller=true means local/outbound leg
        else if(old is not null)outgoing=old.Direction == CallDirection.Outgoing;
        else if(state is "OUTGOING" or "RINGBACK")outgoing=true;
        else if(state is "INCOMING" or "RINGING")outgoing=false;
        else return null;
        // HANGUP maps to Ended only for a call seen before; unknown states give null and are
        // skipped.
        CallState? callState=state switch{"INCOMING" or "RINGING"=>CallState.Ringing,"OUTGOING" or "RINGBACK"=>CallState.Dialing,"CONSULT" or "CONNECTED" or "PARKED" or "CONFERENCE_ACTIVE" or "CONFERENCE_CONSULT" or "VOICEMAIL_LINKED" or "VOICEMAIL_MAIN"=>CallState.Connected,"HANGUP"when old!=null=>CallState.Ended,_=>null};
        if(callState is null)return null;
        // The remote party is calledNumber for outgoing and callerNumber for incoming calls,
        // falling back to the earlier value when empty.
        var remote=Value(data,outgoing?"calledNumber":"callerNumber");if(remote.Length==0&&old!=null)remote=old.Direction==CallDirection.Outgoing?old.CalledId:old.CallerId;
        // Example: a first poll with state RINGING and callerNumber "123" but no caller flag gives
        // an incoming Ringing event from "123" to the extension, with "RINGING" kept in
        // ProviderState.
        return new TapiCallEventArgs{CallId=id,CallerId=outgoing?_extension:remote,CalledId=outgoing?remote:_extension,LineName=_extension,State=callState.Value,Direction=outgoing?CallDirection.Outgoing:CallDirection.Incoming,ProviderState=state,Timestamp=DateTime.Now};
    }
    /// <summary>
    /// Gives empty for a missing key or a value that is not a string.
    /// </summary>
    private static string Value(Dictionary<string,object?> data,string key)=>data.TryGetValue(key,out var value)&&value is string text?text:string.Empty;

    // UCI login uses SHA-512 of the password, then SHA-512 of login*pwHash, lowercase hex.
    internal static string CreateEndpoint(string serverUrl,string login,string password,PhoneAuthMode authMode)
    {
        // The URL must be absolute HTTPS with a path of "/" only and no user info, query or
        // fragment, so "xml-rpc" below resolves directly under the host.
        if(!Uri.TryCreate((serverUrl??string.Empty).Trim(),UriKind.Absolute,out var baseUri)||baseUri.Scheme!=Uri.UriSchemeHttps||baseUri.UserInfo!=""||baseUri.Query!=""||baseUri.Fragment!=""||baseUri.AbsolutePath!="/")throw new InvalidDataException("Starface-URL benötigt eine HTTPS-Basisadresse ohne Pfad oder Zugangsdaten.");
        // The login must be non-blank; the password only non-empty, so whitespace passwords pass.
        if(string.IsNullOrWhiteSpace(login)||string.IsNullOrEmpty(password))throw new InvalidDataException("Starface-Benutzername oder -Passwort fehlt.");
        // STARFACE UCI auth modes are mutually exclusive: either its own hashed
        // user:hash credential or the user's Active-Directory credential (base64).
        var auth=authMode==PhoneAuthMode.ActiveDirectory?Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(login+"*"+password)):login+":"+Hash(login+"*"+Hash(password));
        // Both values are escaped into query parameters of the xml-rpc URL.
        return new Uri(baseUri,"xml-rpc").AbsoluteUri+"?de.vertico.starface.user="+Uri.EscapeDataString(login)+"&de.vertico.starface.auth="+Uri.EscapeDataString(auth);
    }
    /// <summary>
    /// Gives 128 lowercase hex characters.
    /// </summary>
    private static string Hash(string value){using var sha512=System.Security.Cryptography.SHA512.Create();return Convert.ToHexString(sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();}
}
