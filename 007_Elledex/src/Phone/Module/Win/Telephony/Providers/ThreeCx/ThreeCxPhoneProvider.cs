/*
 * Adapts stored phone-provider configuration to 3CX. It decides when that configuration is
 * complete and builds an integration with live events and call control but no archive. TestAsync
 * first builds and immediately disposes a full integration, so construction errors become
 * user-facing messages. It then checks the extension through a separate call-control provider,
 * turning rejections into specific messages and only logging other failures. CreateOptions is the
 * one place where configuration fields become connection options.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Task = System.Threading.Tasks.Task;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

/// <summary>3CX (HTTP-Polling, Anrufsteuerung per API).</summary>
public sealed class ThreeCxPhoneProvider : IPhoneProvider
{
    public PhoneProviderType Type => PhoneProviderType._3CX;
    public string DisplayName => "3CX";

    // 3CX braucht OAuth (ClientId/Secret) plus die Nebenstelle als Benutzerfeld.
    public bool IsConfigured(PhoneProviderConfig cfg) =>
        cfg.IsActive && !string.IsNullOrWhiteSpace(cfg.Url) &&
        !string.IsNullOrWhiteSpace(cfg.ClientId) &&
        !string.IsNullOrWhiteSpace(cfg.ClientSecret);

    /// <summary>
    /// No user-level validation is done here, so a missing or invalid extension surfaces as an
    /// exception from Create.
    /// </summary>
    public string? ValidateUserConfig(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg) => null;

    public ITelephonyIntegration Create(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        return ThreeCxIntegrationFactory.Create(CreateOptions(cfg, userCfg, true));
    }

    // Verbindungstest: prüft, ob die Zugangsdaten und die gespeicherte Nebenstelle
    // zusammenpassen. Eine unbekannte 3CX-Nebenstelle wird mit einer eigenen,
    // verständlichen Meldung gemeldet.
    public async Task TestAsync(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg)
    {
        // Creating and disposing the integration checks the configuration without keeping a
        // connection open.
        ITelephonyIntegration? integration;
        try
        {
            // Constructing the integration runs the option checks of every enabled part. Any
            // failure, including a thrown ArgumentException, is wrapped into the user message
            // below.
            integration = Create(cfg, userCfg);
            try
            {
            }
            finally
            {
                if (integration != null) await integration.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            throw new UserFriendlyException(
                "Verbindungstest fehlgeschlagen:" + Environment.NewLine + ex.Message);
        }

        try
        {
            // The second stage passes liveEvents false, so no polling source is built and only the
            // extension check runs.
            var provider = new ThreeCxCallControlProvider(CreateOptions(cfg, userCfg, false));
            try
            {
                await provider.CheckExtensionAsync().ConfigureAwait(false);
            }
            finally
            {
                await provider.DisposeAsync();
            }
        }
        catch (TelephonyApiException ex) when (
            ex.Kind == TelephonyApiError.InvalidRequest ||
            ex.Kind == TelephonyApiError.Forbidden)
        {
            // Falls back to "?" when the exception carries no HTTP status.
            var status = ex.StatusCode?.ToString(
                System.Globalization.CultureInfo.InvariantCulture) ?? "?";
            PhoneProviderHelper.Log(
                "3CX",
                $"Nebenstelle {userCfg.Extension} abgelehnt (HTTP {status}): {ex.Message}");
            throw new UserFriendlyException(
                $"Die Nebenstelle '{userCfg.Extension}' ist in 3CX unbekannt oder für die API-Anwendung nicht freigegeben (HTTP {status}).{Environment.NewLine}" +
                "Bitte die Nebenstelle prüfen bzw. in 3CX die Rolle/Abteilung der API-Anwendung ergänzen.");
        }
        catch (TelephonyApiException ex) when (ex.Kind == TelephonyApiError.Authentication)
        {
            throw new UserFriendlyException(
                "Verbindungstest fehlgeschlagen:" + Environment.NewLine + ex.Message);
        }
        catch (Exception ex)
        {
            // Andere Fehler: die Anmeldung war bereits geprüft.
            PhoneProviderHelper.Log("3CX", "Prüfung der Nebenstelle fehlgeschlagen: " + ex.Message);
        }
    }

    private static ThreeCxConnectionOptions CreateOptions(
        PhoneProviderConfig cfg,
        PhoneProviderUserConfig userCfg,
        bool liveEvents)
    {
        return new ThreeCxConnectionOptions
        {
            ConnectionId = PhoneProviderHelper.ConnectionId(cfg, "_3CX"),
            BaseUrl = cfg.Url,
            ClientId = cfg.ClientId,
            ClientSecret = cfg.ClientSecret,
            Extension = (userCfg.Extension ?? string.Empty).Trim(),
            EnableLiveEvents = liveEvents,
            EnableCallControl = true,
            EnableArchive = false
        };
    }
}
