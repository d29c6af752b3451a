namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>Entscheidung für ein Anruf-Ereignis.</summary>
internal readonly record struct PhoneCallEventDecision(PhoneCallEventAction Action, string Number, bool Connected, string Reason);

/// <summary>
///     Anzeige-Policy für TAPI-Anruf-Ereignisse: nur eingehende, klingelnde oder verbundene Anrufe mit Nummer werden
///     angezeigt; beendete Anrufe schließen die Anzeige.
/// </summary>
internal static class PhoneCallEventPolicy
{
    /// <summary>Entscheidung für ein Anruf-Ereignis: zeigen (Nummer, ggf. verbunden), ignorieren oder schließen.</summary>
    internal static PhoneCallEventDecision Decide(TapiCallEventArgs e)
    {
        // Ended comes first, so the display closes for any direction and even with no number.
        if (e.State == CallState.Ended)
            return new PhoneCallEventDecision(PhoneCallEventAction.EndCall, string.Empty, false, "Ende");
        // Only Ringing and Connected get past this check, and the direction is looked at only
        // after it.
        if (e.State != CallState.Ringing && e.State != CallState.Connected)
            return new PhoneCallEventDecision(PhoneCallEventAction.Ignore, string.Empty, false, "Zustand " + e.State + " wird nicht angezeigt");
        if (e.Direction == CallDirection.Outgoing)
            return new PhoneCallEventDecision(PhoneCallEventAction.Ignore, string.Empty, false, "ausgehender Anruf wird nicht angezeigt");
        // A null caller id counts as empty, and a number of only blanks becomes empty after Trim.
        string number = (e.CallerId ?? string.Empty).Trim();
        if (number.Length == 0)
            return new PhoneCallEventDecision(PhoneCallEventAction.Ignore, string.Empty, false, "Anruf ohne Nummer wird nicht angezeigt"); //private/ausgeblendete Nummer
        // Connected is true only in state Connected, so a ringing call is shown as not yet
        // connected.
        return new PhoneCallEventDecision(PhoneCallEventAction.ShowToast, number, e.State == CallState.Connected, "eingehend");
    }
}
