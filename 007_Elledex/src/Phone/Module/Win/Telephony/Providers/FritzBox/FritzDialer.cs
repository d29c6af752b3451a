/*
 * Drives the FRITZ!Box dialing helper through TR-064 SOAP calls over one Digest-authenticated
 * HttpClient. Each operation first reads the device description to find the X_VoIP control
 * address. It then asks the box which phone its dialing helper uses and stops unless that matches
 * the configured name; only after that does it dial or hang up. SoapAsync builds the envelope and
 * posts it, and accepts a reply only if it parses, carries no fault, has a success status and
 * holds exactly one matching response element. Answer, transfer and DTMF are not available and
 * throw.
 */
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace Elledex.Phone.Module.Win.Telephony.Providers.FritzBox;

internal sealed class FritzDialer : ICallControlProvider, IAsyncDisposable, ICallActionProvider {
    private const string VoipServiceId = "urn:X_VoIP-com:serviceId:X_VoIP1", VoipServiceType = "urn:dslforum-org:service:X_VoIP:1";
    private readonly Uri _baseUri; private readonly string _phoneName; private readonly HttpClient _http;
    internal FritzDialer(string connectionId, Uri baseUri, string userName, string password, string phoneName) {
        ConnectionId = connectionId; _baseUri = baseUri; _phoneName = (phoneName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password) || _phoneName.Length == 0) throw new InvalidDataException(@"TR-064-Benutzer, Passwort und Telefonname sind für das Wählen erforderlich.");
        // Credentials are registered for Digest under the base address, and redirects are switched
        // off, so a request is not followed to another location.
        var credentials = new CredentialCache { { baseUri, "Digest", new NetworkCredential(userName, password) } };
        var handler = new HttpClientHandler { Credentials = credentials, AllowAutoRedirect = false };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }
    public string ConnectionId { get; }
    /// <summary>
    /// The dialer owns the HttpClient and the handler passed to it, and disposal releases both.
    /// </summary>
    public ValueTask DisposeAsync() { _http.Dispose(); return ValueTask.CompletedTask; }

    /// <summary>
    /// Runs the service lookup and the phone check without dialing; the provider's connection test
    /// uses it.
    /// </summary>
    internal async Task CheckAsync(CancellationToken cancellationToken) {
        Uri control = await FindControlAsync(cancellationToken).ConfigureAwait(false); await VerifyPhoneAsync(control, cancellationToken).ConfigureAwait(false);
    }
    public async Task StartCallAsync(CallStartRequest request, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);
        string target = PhoneProviderHelper.NormalizeDialNumber(request.Destination);
        Uri control = await FindControlAsync(cancellationToken).ConfigureAwait(false); await VerifyPhoneAsync(control, cancellationToken).ConfigureAwait(false);
        await SoapAsync(control, "X_AVM-DE_DialNumber", "NewX_AVM-DE_PhoneNumber", target, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Only hang-up is advertised, and the three methods below throw NotSupportedException.
    /// </summary>
    public TelephonyCapabilities ActionCapabilities => TelephonyCapabilities.HangUp;
    public Task AnswerAsync(string callId, CancellationToken cancellationToken = default) => throw new NotSupportedException("FRITZ!Box: Annehmen ist über TR-064 nicht möglich.");
    public Task TransferAsync(string callId, string destination, CancellationToken cancellationToken = default) => throw new NotSupportedException("FRITZ!Box: Weiterleiten ist über TR-064 nicht möglich.");
    public Task SendDigitsAsync(string callId, string digits, CancellationToken cancellationToken = default) => throw new NotSupportedException("FRITZ!Box: DTMF ist über TR-064 nicht möglich.");
    public async Task HangUpAsync(string callId, CancellationToken cancellationToken = default) {
        Uri control = await FindControlAsync(cancellationToken).ConfigureAwait(false); await VerifyPhoneAsync(control, cancellationToken).ConfigureAwait(false);
        // DialHangup is sent with no argument element.
        await SoapAsync(control, "X_AVM-DE_DialHangup", null, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The description is fetched fresh on every call, so each dial or hang-up costs this request
    /// plus the phone check before the action itself.
    /// </summary>
    private async Task<Uri> FindControlAsync(CancellationToken cancellationToken) {
        XDocument desc = PhoneProviderHelper.ParseXml(await _http.GetStringAsync(new Uri(_baseUri, "/tr64desc.xml"), cancellationToken).ConfigureAwait(false));
        var matches = desc.Descendants().Where(e => e.Name.LocalName == "service" && e.Elements().Any(v => v.Name.LocalName == "serviceId" && v.Value == VoipServiceId)).ToList();
        // Zero services and several services with the X_VoIP id both fail. Single below likewise
        // throws InvalidOperationException when serviceType or controlURL is missing or repeated.
        if (matches.Count != 1) throw new NotSupportedException(@"FRITZ!Box bietet keinen eindeutigen X_VoIP-Dienst.");
        XElement service = matches[0];
        string type = service.Elements().Single(e => e.Name.LocalName == "serviceType").Value; if (type != VoipServiceType) throw new NotSupportedException(@"X_VoIP-Dienstversion ist nicht vorbereitet.");
        Uri result = new(_baseUri, service.Elements().Single(e => e.Name.LocalName == "controlURL").Value);
        // An absolute controlURL with a different scheme, host or port is rejected, so that SOAP
        // requests stay with the configured box.
        if (result.Scheme != _baseUri.Scheme || result.Authority != _baseUri.Authority) throw new InvalidDataException(@"TR-064-ControlURL verweist auf einen anderen Server.");
        return result;
    }

    private async Task VerifyPhoneAsync(Uri control, CancellationToken cancellationToken) {
        XDocument response = await SoapAsync(control, "X_AVM-DE_DialGetConfig", null, null, cancellationToken).ConfigureAwait(false);
        List<XElement> values = response.Descendants().Where(e => e.Name.LocalName == "NewX_AVM-DE_PhoneName").ToList();
        // The name is compared exactly and case-sensitively with the trimmed configured name. A
        // missing or repeated PhoneName element also fails, and no dial follows.
        if (values.Count != 1 || values[0].Value != _phoneName) throw new InvalidOperationException(@"Die Wählhilfe der FRITZ!Box verwendet nicht das konfigurierte Telefon, es wurde nicht gewählt.");
    }

    private async Task<XDocument> SoapAsync(Uri control, string action, string? name, string? value, CancellationToken cancellationToken) {
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", service = VoipServiceType;
        // The action element is in the service namespace, while its single argument, when one is
        // given, stays unqualified.
        var argument = new XElement(service + action); if (name != null) argument.Add(new XElement(name, value));
        var document = new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", argument)));
        using var content = new StringContent(document.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
        using var request = new HttpRequestMessage(HttpMethod.Post, control) { Content = content };
        // The header value is the quoted service type, '#' and the action name;
        // TryAddWithoutValidation keeps the quotes as written.
        request.Headers.TryAddWithoutValidation("SOAPAction", "\"urn:dslforum-org:service:X_VoIP:1#" + action + "\"");
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is parsed before the status is checked, so an unparsable reply fails as
        // InvalidDataException whatever the status code.
        XDocument parsed; try { parsed = PhoneProviderHelper.ParseXml(body); } catch { throw new InvalidDataException("FRITZ!Box liefert keine gültige SOAP-Antwort: " + action); }
        // A SOAP Fault anywhere takes precedence over the HTTP status, so an error reply that
        // carries a fault reports a rejection rather than the status code.
        if (parsed.Descendants().Any(e => e.Name.LocalName == "Fault")) throw new InvalidOperationException("FRITZ!Box hat den SOAP-Aufruf abgelehnt: " + action);
        if (!response.IsSuccessStatusCode) throw new IOException("FRITZ!Box-Fehler (HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) + "): " + action);
        // Success also needs exactly one <action>Response element in the service namespace, for
        // example X_AVM-DE_DialNumberResponse.
        if (parsed.Descendants().Count(e => e.Name == service + (action + "Response")) != 1) throw new InvalidDataException("FRITZ!Box liefert keine eindeutige SOAP-Bestätigung: " + action);
        return parsed;
    }
}
