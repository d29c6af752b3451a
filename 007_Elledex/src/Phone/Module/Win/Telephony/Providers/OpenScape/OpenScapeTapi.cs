/*
 * Drives the OpenScape HTTP CTI gateway with plain GET requests. CreateBaseUrl normalises the
 * address. LoginAsync stores a session id that CommandRawAsync appends to every later request as
 * gsSession. RunSessionAsync starts monitoring the extension, then loops: it fetches events and
 * re-reads the device state after each non-empty batch, decodes that state with DecodeState, drops
 * repeats by comparing with _previous, and raises new states. Answer, hang-up, transfer and dial
 * commands use the same session and are refused while the source is not running.
 */
using System.Threading.Tasks;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;




namespace Elledex.Phone.Module.Win.Telephony.Providers.OpenScape;

/// <summary>Fehler, bei denen die Anlage eine Anmeldung oder einen Befehl ablehnt.</summary>
internal sealed class OpenScapeException(string message)
    : InvalidOperationException(message);

/// <summary>
/// Siemens HiPath/OpenScape HTTP CTI Gateway: HTTP-Sitzung mit Nebenstelle, Ereignisabfrage und Anrufsteuerung.
/// </summary>
internal sealed class OpenScapeGadgetClient
    : PhoneLiveSourceBase, ICallControlProvider
{
    /// <summary>Der CTIGW liefert keine Verbindungskennung; alle Ereignisse verwenden diese feste Kennung.</summary>
    internal const string CurrentCallId = "current";

    private readonly string _baseUrl;
    private readonly string _user;
    private readonly string _password;
    private readonly string _extension;
    private readonly HttpClient _http;
    /// <summary>
    /// Every request, including login, goes through this delegate. The constructor's get argument
    /// replaces it, otherwise GetAsync is used.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> _get;
    /// <summary>
    /// Last decoded non-ended state. It feeds both the idle branch of DecodeState and the duplicate
    /// check, and is reset to null once a call ends.
    /// </summary>
    private TapiCallEventArgs? _previous;
    /// <summary>
    /// Empty whenever no session is open; LogoutQuietlyAsync relies on that to skip MonitorStop.
    /// </summary>
    private string _sid = string.Empty;

    internal OpenScapeGadgetClient(
        string connectionId,
        string baseUrl, string user, string password, string extension,
        Func<string, CancellationToken, Task<string>>? get = null)
        : base(connectionId, "OpenScape")
    {
        // Every monitor, state and call command addresses this extension, so a client without one
        // cannot work.
        if (string.IsNullOrWhiteSpace(extension))
        {
            throw new ArgumentException("Nebenstelle fehlt.", nameof(extension));
        }

        _baseUrl = baseUrl;
        _user = user; _password = password; _extension = extension;
        HttpClientHandler handler = new()
        {
            // CTIGW verwendet oft ein selbstsigniertes Zertifikat; akzeptiert wird jedes Zertifikat mit Subject.
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback =
                (_, cert, _, _) => !string.IsNullOrEmpty(cert?.Subject)
        };
        // This limit of 120 seconds applies to every request, including each GetEvents poll; a
        // caller's token can only end a request sooner.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
        _get = get ?? GetAsync;
    }

    protected override async ValueTask OnDisposeAsync()
    {
        _http.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }

    internal static string CreateBaseUrl(string input)
    {
        string raw = (input ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            throw new InvalidDataException("HiPath/OpenScape: Adresse der Anlage fehlt.");
        }
        if (!raw.Contains("://", StringComparison.Ordinal))
        {
            raw = "https://" + raw;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo != string.Empty)
        {
            throw new InvalidDataException(
                "HiPath/OpenScape: Adresse benötigt einen Host (HTTPS) ohne Zugangsdaten.");
        }

        int port = uri.IsDefaultPort ? 8802 : uri.Port;
        return "https://" + uri.Host + ":" + port.ToString(
            CultureInfo.InvariantCulture) + "/cgi-bin/gadgetapi";
    }

    /// <summary>
    /// A non-success status becomes an IOException carrying the numeric code. Cancellation,
    /// including an HttpClient timeout (a TaskCanceledException), passes through unchanged. Any
    /// other exception is replaced by a generic IOException without the original as inner
    /// exception.
    /// </summary>
    private async Task<string> GetAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response =
                await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new IOException("OpenScape-Transportfehler (" +
                    ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ").");
            }
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (IOException ex) when (ex.Message.StartsWith(
            "OpenScape-Transportfehler", StringComparison.Ordinal))
        {
            // The own status error is thrown inside the try and caught here; it is rethrown with
            // the same text so it is not turned into the generic message.
            throw new IOException(ex.Message);
        }
        catch
        {
            throw new IOException("OpenScape-Transportfehler.");
        }
    }

    /// <summary>
    /// The query must start with "?" or "/" and already hold a parameter, because "&amp;gsSession="
    /// is appended. With no session the parameter is sent empty.
    /// </summary>
    private Task<string> CommandRawAsync(string query, CancellationToken cancellationToken)
        => _get(_baseUrl + query + "&gsSession=" + Uri.EscapeDataString(_sid), cancellationToken);
    /// <summary>
    /// Failure is detected by substring only: an &lt;error&gt; tag in any casing, or the exact text
    /// CSTAErrorCode.
    /// </summary>
    internal static bool IsError(string response)
        => response.Contains("<error>", StringComparison.OrdinalIgnoreCase)
            || response.Contains("CSTAErrorCode", StringComparison.Ordinal);
    /// <summary>Führt einen Befehl aus und lehnt Fehlerantworten konsequent ab.</summary>
    private async Task<string> CommandAsync(string query, CancellationToken cancellationToken)
    {
        string r = await CommandRawAsync(query, cancellationToken).ConfigureAwait(false);
        // A "not_logged_in" anywhere in the reply adds a hint to the message; the rest of the
        // reply text is not included.
        if (IsError(r))
        {
            throw new OpenScapeException("OpenScape hat den Befehl abgelehnt" +
                (r.Contains("not_logged_in", StringComparison.OrdinalIgnoreCase) ? " (nicht angemeldet)." : "."));
        }
        return r;
    }

    internal async Task TestLoginAsync(CancellationToken cancellationToken)
    {
        // LoginAsync throws on rejection. LogoutQuietlyAsync never throws, so a successful login
        // always completes the test.
        await LoginAsync(cancellationToken).ConfigureAwait(false);
        await LogoutQuietlyAsync().ConfigureAwait(false);
    }

    private async Task LoginAsync(CancellationToken cancellationToken)
    {
        // Login cannot use CommandRawAsync because no session id exists yet. User and password are
        // URL-escaped.
        string r = await _get(_baseUrl + "?cmd=Login&gsUser=" + Uri.EscapeDataString(_user)
            + "&gsPass=" + Uri.EscapeDataString(_password), cancellationToken)
            .ConfigureAwait(false);
        _sid = ParseLogin(r);
    }

    internal static string ParseLogin(string response)
    {
        XDocument doc;
        try { doc = PhoneProviderHelper.ParseXml(response); }
        catch { throw new InvalidDataException("Ungültige OpenScape-Antwort beim Anmelden."); }

        // The first ID element anywhere in the reply is taken. A one-character value such as
        // "<ID>0</ID>" is not accepted and falls through to the error handling.
        string sid = Text(doc, "ID");
        // Eine gültige Sitzungskennung hat mehr als ein Zeichen.
        if (sid.Length > 1)
        {
            return sid;
        }

        // The ERROR text is matched case-insensitively. A missing ERROR element gives an empty
        // string and the generic rejection message.
        string message = Text(doc, "ERROR").ToLowerInvariant();
        string result = message switch
        {
            "login_failed" => "Benutzername oder Passwort unbekannt oder Anmeldung nicht erlaubt.",
            "service_starting" => "Die Anlage startet gerade, bitte in 30 Sekunden erneut versuchen.",
            "login_pwweak" => "Der Benutzer muss zuerst ein neues Passwort setzen.",
            _ => "Die Anlage hat die Anmeldung abgelehnt.",
        };
        throw new OpenScapeException(result);
    }

    /// <summary>
    /// Returns the trimmed text of the first descendant whose local name matches, ignoring
    /// namespace and case; text of nested children is included. Returns empty when none is found.
    /// </summary>
    private static string Text(XDocument doc, string name)
    {
        foreach (XElement e in doc.Descendants())
        {
            if (string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
            {
                return e.Value.Trim();
            }
        }
        return string.Empty;
    }

    private async Task LogoutQuietlyAsync()
    {
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            // MonitorStop is sent only when a session exists. Logout is sent in every case, with
            // an empty gsSession if there is none.
            if (_sid.Length > 0)
            {
                await CommandRawAsync("?cmd=MonitorStop&deviceObject=" + Uri.EscapeDataString(_extension),
                    timeout.Token).ConfigureAwait(false);
            }
            await CommandRawAsync("?cmd=Logout", timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // Die Sitzung endet ggf. automatisch; das Abmelden ist hier bewusst bestmöglich.
        }
        finally
        {
            // Clearing the id in finally means a later login never reuses a stale session, even
            // when logout failed.
            _sid = string.Empty;
        }
    }

    protected override async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        // Login happens before the try, so a failed login neither calls SetConnected(false) nor
        // attempts a logout.
        await LoginAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CommandAsync("?cmd=MonitorStart&deviceObject=" + Uri.EscapeDataString(_extension),
                cancellationToken).ConfigureAwait(false);
            // The filter list is sent literally; its braces and commas are not URL-escaped.
            await CommandAsync("?cmd=SetFilter&user=" + Uri.EscapeDataString(_user)
                + "&filter={PRESENCE,DIALPARAM,DEVSTATE,HOOKSTATE,USERCONF,JOURNAL,PHBOOK}",
                cancellationToken).ConfigureAwait(false);
            SetConnected(true);
            // The loop only ends through an exception: cancellation, a transport error, or an
            // error reply. The finally block then marks the source disconnected and logs out.
            while (true)
            {
                string batch = await CommandRawAsync(
                    "/GetEvents?deviceObject=" + Uri.EscapeDataString(_extension),
                    cancellationToken).ConfigureAwait(false);
                // An empty batch leads straight to the next poll, without reading the device
                // state.
                if (string.IsNullOrWhiteSpace(batch))
                {
                    continue;
                }
                // An error reply to either the event or the state request means the session is
                // gone; the IOException ends the loop.
                if (IsError(batch))
                {
                    throw new IOException("OpenScape-Sitzung beendet, es wird neu verbunden.");
                }

                // Beyond the error check the batch content is not inspected; the current call is
                // read in full from GetDeviceState instead.
                string response = await CommandRawAsync(
                    "?cmd=GetDeviceState&device=" + Uri.EscapeDataString(_extension),
                    cancellationToken).ConfigureAwait(false);
                if (IsError(response))
                {
                    throw new IOException("OpenScape-Sitzung beendet, es wird neu verbunden.");
                }

                TapiCallEventArgs? state = DecodeState(response, _previous);
                if (state == null)
                {
                    continue;
                }

                // The old value is kept before _previous is updated. After an Ended event
                // _previous is null, so further idle replies decode to null and no second Ended
                // event is raised.
                TapiCallEventArgs? previous = _previous;
                _previous = state.State == CallState.Ended ? null : state;
                // Timestamp and ProviderState are ignored in this comparison. For example, two
                // readings in a row of "ringing" from the same caller raise only one event.
                if (previous != null && previous.State == state.State && previous.Direction == state.Direction
                    && previous.CallerId == state.CallerId && previous.CalledId == state.CalledId)
                {
                    continue;
                }
                Raise(state);
            }
        }
        finally
        {
            SetConnected(false);
            await LogoutQuietlyAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Wandelt die Gerätestatus-Antwort in einen Anrufstatus.
    /// </summary>
    internal TapiCallEventArgs? DecodeState(string response, TapiCallEventArgs? old)
    {
        // Replies without a <calllist> tag give null, so the loop raises nothing and keeps
        // _previous.
        if (string.IsNullOrWhiteSpace(response)
            || !response.Contains("<calllist>", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Idle is detected by substring before any XML parsing. With a known previous call it
        // produces an Ended event that keeps the old numbers and direction; without one it gives
        // null.
        if (response.Contains("idle</phstate>", StringComparison.OrdinalIgnoreCase))
        {
            return old == null ? null : new TapiCallEventArgs
            {
                CallId = CurrentCallId,
                CallerId = old.CallerId,
                CalledId = old.CalledId,
                LineName = _extension,
                State = CallState.Ended,
                Direction = old.Direction,
                ProviderState = "idle",
                Timestamp = DateTime.Now
            };
        }

        XDocument doc;
        // A reply that cannot be parsed is skipped like an empty one, not treated as a lost
        // session.
        try { doc = PhoneProviderHelper.ParseXml(response); }
        catch { return null; }

        string caller = Text(doc, "Calling");
        string called = Text(doc, "Called");
        string telephony = Text(doc, "State");
        // Any other value, including a missing State element, maps to Ended and is dropped below.
        // So only the idle branch above ever reports an ended call.
        CallState state = telephony.ToLowerInvariant() switch
        {
            "queued" => CallState.Dialing,
            "ringing" => CallState.Ringing,
            "established" => CallState.Connected,
            _ => CallState.Ended,
        };
        if (state == CallState.Ended)
        {
            return null;
        }

        // Direction is a plain substring test. For an outgoing call the own extension is the
        // caller and Called is the other party; otherwise Calling is the caller and the extension
        // is the called party.
        bool outgoing = response.Contains("<f>outgoing</f>", StringComparison.OrdinalIgnoreCase);
        return new TapiCallEventArgs
        {
            CallId = CurrentCallId,
            CallerId = outgoing ? _extension : caller,
            CalledId = outgoing ? called : _extension,
            LineName = _extension,
            State = state,
            Direction = outgoing ? CallDirection.Outgoing : CallDirection.Incoming,
            ProviderState = telephony,
            Timestamp = DateTime.Now
        };
    }

    public async Task StartCallAsync(
        CallStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The destination is normalised before the connection check, so errors from
        // PhoneProviderHelper.NormalizeDialNumber come first.
        string dest = PhoneProviderHelper.NormalizeDialNumber(request.Destination);
        if (!IsRunning)
        {
            throw new InvalidOperationException("HiPath/OpenScape ist nicht verbunden.");
        }
        try
        {
            await CommandAsync("?cmd=MakeCall&callingDevice=" + Uri.EscapeDataString(_extension)
                + "&calledDirectoryNumber=" + Uri.EscapeDataString(dest), cancellationToken).ConfigureAwait(false);
        }
        catch (OpenScapeException)
        {
            // Rejections by the gateway keep their own type, so the caller can tell a refused call
            // from an unknown outcome.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
        {
            // Any other failure, except a cancellation the caller requested, is reported as
            // PhoneDialOutcomeUnknownException. A timeout or transport error does not reveal
            // whether MakeCall was carried out.
            throw new PhoneDialOutcomeUnknownException("OpenScape", ex);
        }
    }

    /// <summary>
    /// Sending digits is not offered, in line with SendDigitsAsync, which always throws.
    /// </summary>
    public TelephonyCapabilities ActionCapabilities =>
        TelephonyCapabilities.Answer | TelephonyCapabilities.HangUp
            | TelephonyCapabilities.Transfer;

    /// <summary>
    /// callId is ignored; the gateway command addresses the monitored extension.
    /// </summary>
    public Task AnswerAsync(string callId,
        CancellationToken cancellationToken = default)
        => ControlAsync("?cmd=AnswerCall&deviceID=" + Uri.EscapeDataString(_extension),
            cancellationToken);

    public Task HangUpAsync(string callId, CancellationToken cancellationToken = default)
        => ControlAsync("?cmd=ClearConnection&deviceID=" + Uri.EscapeDataString(_extension),
            cancellationToken);

    /// <summary>
    /// The callId passed in here is normally CurrentCallId, the fixed id used by every raised
    /// event.
    /// </summary>
    public Task TransferAsync(string callId, string destination,
        CancellationToken cancellationToken = default)
        => ControlAsync("?cmd=TransferCall&deviceID=" + Uri.EscapeDataString(_extension)
            + "&transferredTo=" + Uri.EscapeDataString(
            PhoneProviderHelper.NormalizeDialNumber(destination))
            + "&callID=" + Uri.EscapeDataString(callId ?? string.Empty),
            cancellationToken);

    public Task SendDigitsAsync(string callId, string digits,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "HiPath/OpenScape: Wähltöne sind nicht umgesetzt.");

    /// <summary>
    /// Uses the same IsRunning guard as StartCallAsync, but errors from CommandAsync pass through
    /// without being wrapped.
    /// </summary>
    private async Task ControlAsync(string query, CancellationToken cancellationToken)
    {
        if (!IsRunning)
        {
            throw new InvalidOperationException(
                "HiPath/OpenScape ist nicht verbunden.");
        }
        await CommandAsync(query, cancellationToken).ConfigureAwait(false);
    }
}
