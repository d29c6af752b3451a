using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Phone.Module.Win.Telephony.Providers.Agfeo;
using Elledex.Phone.Module.Win.Telephony.Providers.Asterisk;
using Elledex.Phone.Module.Win.Telephony.Providers.FritzBox;
using Elledex.Phone.Module.Win.Telephony.Providers.OpenScape;
using Elledex.Phone.Module.Win.Telephony.Providers.Starface;
using Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>Alle registrierten Telefonie-Anbieter: 3CX, Starface, FRITZ!Box, Asterisk, OpenScape und Agfeo.</summary>
public static class PhoneProviderRegistry
{
    /// <summary>
    /// The order here sets priority in FindActive: a 3CX entry wins over Starface, and so on down
    /// the list.
    /// </summary>
    private static readonly IPhoneProvider[] _providers =
    [
        new ThreeCxPhoneProvider(),
        new StarfacePhoneProvider(),
        new FritzBoxPhoneProvider(),
        new AsteriskPhoneProvider(),
        new OpenScapePhoneProvider(),
        new AgfeoPhoneProvider()
    ];

    /// <summary>Registrierte Anbieter (read-only).</summary>
    public static IReadOnlyList<IPhoneProvider> Providers => _providers;

    /// <summary>Anbieter zum Typ; null, wenn kein Anbieter zu diesem Typ registriert ist.</summary>
    public static IPhoneProvider Get(PhoneProviderType type) => _providers.FirstOrDefault(p => p.Type == type);

    /// <summary>Erster konfigurierter Anbieter-Eintrag in der Reihenfolge der registrierten Anbieter; null, wenn keiner eingerichtet ist.</summary>
    public static PhoneProviderConfig FindActive(IEnumerable<PhoneProviderConfig> configs)
    {
        // The input is read once into a list, because the loop below goes over it once for each
        // provider.
        List<PhoneProviderConfig> list = configs.ToList();
        foreach (IPhoneProvider provider in _providers)
        {
            // An entry counts only if its type matches a registered provider and that provider
            // reports it as configured. Entries of unregistered types are never returned.
            PhoneProviderConfig c = list.FirstOrDefault(cfg => cfg.ProviderType == provider.Type && provider.IsConfigured(cfg));
            if (c != null)
                return c;
        }
        return null;
    }
}
