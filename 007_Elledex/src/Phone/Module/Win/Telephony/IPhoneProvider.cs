using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Telephony {
	/// <summary>
	/// Erzeugt telefonieanbieter-spezifische <see cref="ITelephonyIntegration"/>-Instanzen.
	/// Pro Anbieter eine Implementierung, unterschieden über <see cref="Type"/>.
	/// </summary>
	public interface IPhoneProvider {
		/// <summary>Anbieter-Typ.</summary>
		PhoneProviderType Type { get; }

		/// <summary>Anzeigename für die Konfigurationsoberfläche.</summary>
		string DisplayName { get; }

		/// <summary>true, wenn die anbieterspezifische Basis-Konfiguration vollständig ist.</summary>
		bool IsConfigured(PhoneProviderConfig cfg);

		/// <summary>Prüft anbieterspezifisch die Benutzerdaten; liefert Fehlermeldung oder null.</summary>
		string ValidateUserConfig(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg);

		/// <summary>Erzeugt eine telefonieanbieter-spezifische Integration aus den Datenbank-Konfigurationen.</summary>
		ITelephonyIntegration Create(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg);

		/// <summary>Führt einen Verbindungstest des Anbieters aus.</summary>
		Task TestAsync(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg);
	}
}
