namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>The dial request may already have been executed; its outcome is unknown and it is not repeated.</summary>
public sealed class PhoneDialOutcomeUnknownException(string provider, Exception? inner = null)
	: InvalidOperationException(provider + ": Der Wählauftrag ist möglicherweise bereits ausgeführt, das Ergebnis ist unbekannt. Es wird nicht erneut gewählt.", inner);
