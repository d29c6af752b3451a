using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Agfeo;

/// <summary>
/// Provider <see cref="PhoneProviderType.Agfeo"/> for AGFEO telephone systems.<br/>
/// Call events arrive as <see cref="AgfeoKlickEvent"/>s through <see cref="AgfeoKlickSource"/>;
/// calls are started and controlled through the AGFEO TK-Suite/Dashboard URL schemes
/// (<see cref="AgfeoTkSuiteDialer"/>).
/// </summary>
public sealed class AgfeoPhoneProvider : IPhoneProvider
{
    internal const string ConnectionIdDefault = "AGFEO";

    public PhoneProviderType Type => PhoneProviderType.Agfeo;

    public string DisplayName => "AGFEO TK-Suite/Dashboard";

    /// <summary>
    /// Needs no URL or credentials; being active is enough.
    /// </summary>
    public bool IsConfigured(PhoneProviderConfig cfg) => cfg.IsActive;

    public string? ValidateUserConfig(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg) => null;

    public ITelephonyIntegration Create(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        var connectionId = PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault);
        return new TelephonyIntegration(connectionId, new AgfeoKlickSource(connectionId), null, new AgfeoTkSuiteDialer(connectionId));
    }

    public System.Threading.Tasks.Task TestAsync(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        // only the registration of the URL scheme can be checked
        if (!AgfeoTkSuiteDialer.IsSchemeRegistered())
            throw new UserFriendlyException("Das URL-Schema 'tksuite' ist nicht registriert. Bitte AGFEO TK-Suite bzw. AGFEO Dashboard installieren und anmelden.");
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
