/*
 * Builds and tests Asterisk AMI integrations from provider and per-user settings. Create and
 * TestAsync both go through CreateSession, which resolves the endpoint and derives the channel and
 * dial context. Create passes the one session in as both event source and call control. TestAsync
 * disposes its session after a single login attempt.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Asterisk;

/// <summary>
/// Provider for Asterisk using the Asterisk Manager Interface (AMI).<br/>
/// Call URL in the provider settings: host or <c>tcp://host[:port]</c>, standard port
/// <see cref="DefaultPort"/>. Extension per user in <see cref="PhoneProviderUserConfig"/>.
/// </summary>
public sealed class AsteriskPhoneProvider : IPhoneProvider
{
    internal const string ConnectionIdDefault = "Asterisk";
    internal const int DefaultPort = 5038;
    internal const string DefaultContext = "from-internal";

    public PhoneProviderType Type => PhoneProviderType.Asterisk;

    public string DisplayName => ConnectionIdDefault;

    /// <summary>
    /// The password is checked with IsNullOrEmpty, not IsNullOrWhiteSpace, so a password made only
    /// of white space counts as set.
    /// </summary>
    public bool IsConfigured(PhoneProviderConfig cfg) =>
        cfg.IsActive
        && !string.IsNullOrWhiteSpace(cfg.Url)
        && !string.IsNullOrWhiteSpace(cfg.UserName)
        && !string.IsNullOrEmpty(cfg.Password);

    public string? ValidateUserConfig(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        if (string.IsNullOrWhiteSpace(userCfg.Extension))
            return "Für Asterisk ist die Nebenstelle erforderlich (z. B. 100).";
        // The extension is trimmed before the token check, matching the trim in CreateSession.
        if (!AsteriskAmiSession.IsSafeToken(userCfg.Extension.Trim()))
            return "Die Nebenstelle enthält ungültige Zeichen.";
        return null;
    }

    public ITelephonyIntegration Create(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        var connectionId = PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault);
        var session = CreateSession(connectionId, cfg, userCfg);
        return new TelephonyIntegration(connectionId, session, null, session);
    }

    public async System.Threading.Tasks.Task TestAsync(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        // Validation errors are thrown with their own text. Everything inside the try, including
        // an invalid address from ResolveEndpoint, gets the test-failure prefix.
        var validationError = ValidateUserConfig(cfg, userCfg);
        if (validationError is not null)
            throw new UserFriendlyException(validationError);
        try
        {
            await using var session = CreateSession(PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault), cfg, userCfg);
            // The login attempt is cancelled after 15 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await session.TestLoginAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new UserFriendlyException("Verbindungstest fehlgeschlagen:" + Environment.NewLine + ex.SafeMessage());
        }
    }

    private static AsteriskAmiSession CreateSession(string connectionId, PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        var (host, port) = ResolveEndpoint(cfg.Url, cfg.Port);
        var extension = userCfg.Extension.Trim();
        // Without PhoneId the channel is "PJSIP/" plus the extension, for example "PJSIP/100";
        // otherwise the trimmed PhoneId is used as it stands.
        var channel = string.IsNullOrWhiteSpace(userCfg.PhoneId) ? "PJSIP/" + extension : userCfg.PhoneId.Trim();
        var dialContext = string.IsNullOrWhiteSpace(cfg.DialContext) ? DefaultContext : cfg.DialContext.Trim();
        // The user name is trimmed; the password is passed unchanged.
        return new AsteriskAmiSession(connectionId, host, port, cfg.UserName.Trim(), cfg.Password, extension, channel, dialContext);
    }

    /// <summary>
    /// Derives host and port from the free-text call URL; a non-zero <paramref name="configuredPort"/> takes
    /// precedence, otherwise the port in the URL, otherwise <see cref="DefaultPort"/>.
    /// </summary>
    internal static (string Host, int Port) ResolveEndpoint(string? url, int configuredPort)
    {
        var raw = (url ?? string.Empty).Trim();
        if (!raw.Contains("://", StringComparison.Ordinal))
            raw = "tcp://" + raw;
        // The address is rejected when there is no host or when it carries user info, such as
        // "admin@host".
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host) || uri.UserInfo != string.Empty)
            throw new InvalidDataException("Ungültige Asterisk-Adresse.");
        var port = configuredPort != 0 ? configuredPort
                 : uri.Port > 0 ? uri.Port : DefaultPort;
        // A configured port outside 1 to 65535, negative included, is rejected here.
        if (port is < 1 or > 65535)
            throw new InvalidDataException("Ungültiger Port.");
        return (uri.Host, port);
    }
}
