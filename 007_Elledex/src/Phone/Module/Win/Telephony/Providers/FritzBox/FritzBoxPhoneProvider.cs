/*
 * Builds and tests the FRITZ!Box telephony integration from provider settings and per-user
 * settings. Create resolves the box address once. It uses the host for a call-monitor TCP
 * connection and the full base address for a TR-064 dialer, which is left out when dialing goes
 * through the protocol instead. TestAsync first checks the settings through ValidateUserConfig. It
 * then opens and closes a TCP connection to the call-monitor port and, when the dialer is needed,
 * runs the dialer's check, turning any failure into a user-facing message.
 */
using System.IO;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Task = System.Threading.Tasks.Task;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony.Providers.FritzBox;

/// <summary>FRITZ!Box-Callmonitor for call events and TR-064 X_VoIP for local dialing.</summary>
public sealed class FritzBoxPhoneProvider : IPhoneProvider {
    internal const string ConnectionIdDefault = "FritzBox";
    public PhoneProviderType Type => PhoneProviderType.FritzBox;
    public string DisplayName => "FRITZ!Box";
    public bool IsConfigured(PhoneProviderConfig cfg) => cfg.IsActive && !string.IsNullOrWhiteSpace(cfg.Url) && !string.IsNullOrWhiteSpace(cfg.LocalNumbers);

    public string? ValidateUserConfig(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg) {
        if (string.IsNullOrWhiteSpace(userCfg.Extension)) return "Für die FRITZ!Box ist die Callmonitor-Kennung (Nebenstelle) erforderlich.";
        // The TR-064 user, password and phone name are required only when DialViaProtocol is
        // false, which is the same case in which Create builds a FritzDialer.
        if (!cfg.DialViaProtocol && (string.IsNullOrWhiteSpace(cfg.UserName) || string.IsNullOrWhiteSpace(cfg.Password) || string.IsNullOrWhiteSpace(userCfg.PhoneId))) return "Für das Wählen über TR-064 sind TR-064-Benutzer, TR-064-Passwort und der Telefonname erforderlich.";
        return null;
    }

    public ITelephonyIntegration Create(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg) {
        string id = PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault); Uri baseUri = ResolveBaseUri(cfg.Url);
        // A port of 0 falls back to 1012, and anything outside 1 to 65535 is rejected before any
        // connection is attempted.
        int port = cfg.Port == 0 ? 1012 : cfg.Port; if (port is < 1 or > 65535) throw new InvalidDataException("Callmonitor-Port ist ungültig.");
        PhoneLiveSourceBase source = new FritzCallMonitor(id, baseUri.Host, port, userCfg.Extension!.Trim(), cfg.LocalNumbers);
        // With DialViaProtocol set there is no dialer, so the null-forgiving values are only read
        // when ValidateUserConfig's rule for them applies.
        FritzDialer? dialer = cfg.DialViaProtocol ? null : new FritzDialer(id, baseUri, cfg.UserName!, cfg.Password!, userCfg.PhoneId!);
        return new TelephonyIntegration(id, source, null, dialer);
    }

    public async Task TestAsync(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg) {
        string? validation = ValidateUserConfig(cfg, userCfg); if (validation != null) throw new UserFriendlyException(validation);
        // Everything below, including the timeout raised for the call monitor, is rewrapped by the
        // catch into one UserFriendlyException whose text goes through SafeMessage.
        try {
            Uri baseUri = ResolveBaseUri(cfg.Url!); int port = cfg.Port == 0 ? 1012 : cfg.Port;
            using (var tcp = new System.Net.Sockets.TcpClient()) {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The 5-second token cancels the connect, and that cancellation is reported as a
                // timeout with a hint on switching the call monitor on.
                try { await tcp.ConnectAsync(baseUri.Host, port, timeout.Token).ConfigureAwait(false); } catch (OperationCanceledException) { throw new TimeoutException("Der Callmonitor der FRITZ!Box antwortet nicht. Ist er mit #96*5* am Telefon aktiviert?"); }
            }
            if (!cfg.DialViaProtocol) {
                await using var dialer = new FritzDialer(PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault), baseUri, cfg.UserName!, cfg.Password!, userCfg.PhoneId!);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await dialer.CheckAsync(timeout.Token).ConfigureAwait(false);
            }
        } catch (Exception ex) { throw new UserFriendlyException(@"Verbindungstest fehlgeschlagen:" + Environment.NewLine + PhoneProviderHelper.SafeMessage(ex)); }
    }

    internal static Uri ResolveBaseUri(string url) {
        // A bare host gets an http scheme; after that, only absolute http or https addresses
        // without user info, query or fragment pass.
        string text = (url ?? string.Empty).Trim(); if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "") throw new InvalidDataException(@"Ungültige FRITZ!Box-Adresse.");
        if (uri.IsDefaultPort && uri.Scheme == Uri.UriSchemeHttp) uri = new UriBuilder(uri) { Port = 49000 }.Uri;
        return uri;
    }
}
