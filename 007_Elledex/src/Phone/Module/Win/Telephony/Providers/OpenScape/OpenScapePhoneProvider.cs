/*
 * Connects the HiPath/OpenScape CTI gateway to the phone provider framework. IsConfigured and
 * ValidateUserConfig decide whether the shared and per-user settings are usable. Create builds one
 * OpenScapeGadgetClient from both and wraps it in a TelephonyIntegration. TestAsync builds a
 * short-lived client, logs in once and logs out, and reports any failure as a
 * UserFriendlyException.
 */
using CompuMaster.Extensions;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Task = System.Threading.Tasks.Task;
using Elledex.Module.BusinessObjects.Config;
using System.Net.Http;

namespace Elledex.Phone.Module.Win.Telephony.Providers.OpenScape;

/// <summary>
/// Telefonieanbieter für Siemens HiPath/OpenScape über das HTTP CTI Gateway.
/// </summary>
public sealed class OpenScapePhoneProvider : IPhoneProvider
{
    internal const string ConnectionIdDefault = "OpenScape";
    public PhoneProviderType Type => PhoneProviderType.SiemensHiPath;
    public string DisplayName => "Siemens HiPath / OpenScape";

    /// <summary>
    /// Only the active flag and a non-blank URL are checked here; whether the address is a usable
    /// HTTPS host is decided later by CreateBaseUrl, which throws otherwise.
    /// </summary>
    public bool IsConfigured(PhoneProviderConfig cfg) =>
        cfg.IsActive && !string.IsNullOrWhiteSpace(cfg.Url);

    public string? ValidateUserConfig(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        if (string.IsNullOrWhiteSpace(userCfg.UserName)
            || string.IsNullOrWhiteSpace(userCfg.Password)
            || string.IsNullOrWhiteSpace(userCfg.Extension))
        {
            return "Für HiPath/OpenScape sind Benutzername, Passwort und Nebenstelle erforderlich.";
        }
        return null;
    }

    public ITelephonyIntegration Create(
        PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        // The connection id falls back to ConnectionIdDefault via PhoneProviderHelper, and the
        // same id is given to both the client and the integration.
        string connectionId = PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault);
        OpenScapeGadgetClient client = new(connectionId,
            OpenScapeGadgetClient.CreateBaseUrl(cfg.Url),
            userCfg.UserName ?? string.Empty, userCfg.Password ?? string.Empty,
            (userCfg.Extension ?? string.Empty).Trim());
        // The same client instance is passed twice because it is both the live event source
        // (PhoneLiveSourceBase) and the ICallControlProvider.
        return new TelephonyIntegration(connectionId, client, null, client);
    }

    public async Task TestAsync(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        string? validation = ValidateUserConfig(cfg, userCfg);
        if (validation != null)
        {
            // Die Fehlermeldung aus ValidateUserConfig muss auch im Verbindungstest erkennbar bleiben.
            throw new UserFriendlyException(validation);
        }

        try
        {
            OpenScapeGadgetClient client = new(
                PhoneProviderHelper.ConnectionId(cfg, ConnectionIdDefault),
                OpenScapeGadgetClient.CreateBaseUrl(cfg.Url),
                userCfg.UserName ?? string.Empty, userCfg.Password ?? string.Empty,
                (userCfg.Extension ?? string.Empty).Trim());
            // await using disposes the client and its HttpClient even when login throws. The
            // 15-second token limits only the login; the logout inside TestLoginAsync uses its own
            // 5-second limit.
            await using (client)
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
                await client.TestLoginAsync(timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Every failure is wrapped here, including the timeout cancellation and
            // OpenScapeException rejections from ParseLogin, with the text taken from
            // PhoneProviderHelper.SafeMessage.
            throw new UserFriendlyException(
                "Verbindungstest fehlgeschlagen:" + Environment.NewLine +
                PhoneProviderHelper.SafeMessage(ex));
        }
    }
}
