/*
 * Returns German help text for each PhoneProviderType at three levels of detail: a one-line
 * requirement, a setup guide for administrators and a plain guide for users. Each of the three
 * public methods first asks IsWithoutIntegration and, for a type without its own integration,
 * returns a shared text; otherwise it switches over the integrated types. An unlisted type yields
 * string.Empty from GetRequirement but the NoProvider prompt from both guides. Multi-line texts
 * are joined with Environment.NewLine, so line breaks follow the running platform. Nothing is
 * cached or shared between calls, so the methods can be called in any order.
 */
using System;
using Elledex.Module.BusinessObjects;

namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>Hinweise zur Einrichtung je Telefonanlage.</summary>
public static class PhoneProviderHelp
{
    /// <summary>
    /// Fallback for the default arm of both GetSetupGuide and GetUserGuide. Any type value that has
    /// no arm there shows this prompt to choose a provider type instead of an empty panel.
    /// GetRequirement does not use it and returns string.Empty for the same case, so a short
    /// requirement field simply stays blank.
    /// </summary>
    private const string NoProvider = "Bitte zuerst den Provider-Typ wählen.";

    /// <summary>Parameterzeile für AGFEO-Klick: normalisierte Rufnummer des eingehenden Anrufs.</summary>
    public const string AgfeoKlickParameter =
        "incomingCall:%NUMBER_NORM%";

    /// <summary>Zusatzparameter für Gesprächszustände (klingelt, verbunden, beendet) bei AGFEO-Klick.</summary>
    public const string AgfeoKlickStateParameters =
        "state=<Zustand-Platzhalter> uid=<Gesprächs-ID-Platzhalter> outbound=<Richtungs-Platzhalter 0/1>";

    /// <summary>Kurzhinweis zum Wählen über das Windows-Protokoll (callto/tel).</summary>
    public const string DialViaProtocolHelp =
        "Mit „Wählen über Protokoll (callto/tel)“ wählt Elledex nicht über die Telefonanlage, sondern über das Programm, das Windows für Telefonlinks eingerichtet hat (Einstellung des Administrators in der Globalen Konfiguration). Nutzen Sie das, wenn das Wählen über die Anlage bei Ihnen nicht klappt.";

    /// <summary>Anlagen ohne eigene Anbindung.</summary>
    private static bool IsWithoutIntegration(PhoneProviderType type)
        => type is PhoneProviderType.Wildix;

    /// <summary>
    /// The switch has only the discard arm, so it returns the same name for every input. That is
    /// correct only because GetSetupGuide calls it after IsWithoutIntegration has matched its
    /// single type. If IsWithoutIntegration is widened to further types, each one needs its own arm
    /// here. Otherwise the discard arm would put this one name into the heading for all of them.
    /// </summary>
    private static string WithoutIntegrationName(PhoneProviderType type) => type switch
    {
        _ => "Wildix"
    };

    /// <summary>Einfache Kurzübersicht: Lizenz oder besondere Voraussetzung.</summary>
    public static string GetRequirement(PhoneProviderType type)
    {
        // This check must run before the switch, because the switch below has no arm for the type
        // without integration. Without it, that type would fall to the default arm and get an
        // empty requirement instead of the hint about TAPI and dialing over the protocol.
        if (IsWithoutIntegration(type))
            return "Noch keine direkte Anbindung, Anrufanzeige über TAPI, Wählen über Protokoll";
        // Each integrated type maps to one line naming its licence or prerequisite. The default
        // arm returns string.Empty rather than NoProvider, so an unlisted type shows nothing here
        // instead of a prompt. The wording repeats the licence lines of GetSetupGuide in short
        // form, so a changed requirement is best edited in both places.
        return type switch
        {
            PhoneProviderType._3CX => "Funktion „Call Control API“ (XAPI) in der 3CX-Edition nötig, siehe Handbuch Teil 4",
            PhoneProviderType.Starface => "STARFACE ab 8.1 mit UCI-Zugriff; Lizenzbedarf je Anlage beim Hersteller prüfen",
            PhoneProviderType.FritzBox => "Keine Lizenz; Callmonitor aktivieren, für Wählen über die Anlage TR-064 einrichten",
            PhoneProviderType.Asterisk => "Keine Lizenz; Manager-Benutzer (AMI) mit Rechten call und originate",
            PhoneProviderType.Agfeo => "AGFEO TK-Suite oder Dashboard am PC; Dashboard-CTI-Option der Anlage ist lizenzabhängig",
            PhoneProviderType.SiemensHiPath => "OpenScape Office/Business mit freigegebener Gadget-Schnittstelle (HTTPS, Port 8802); Lizenzbedarf beim Hersteller prüfen",
            _ => string.Empty
        };
    }

    /// <summary>Technische Einrichtungsanleitung zur Anlage.</summary>
    public static string GetSetupGuide(PhoneProviderType type)
    {
        // This is the same early check as in GetRequirement. Here it also keeps the type without
        // integration away from the default arm. That arm returns NoProvider and would ask the
        // administrator to choose a provider type that is already chosen. Every other type
        // continues to the switch below.
        if (IsWithoutIntegration(type))
        {
            // The empty strings become blank lines between the blocks. For example, joining "A",
            // "" and "B" gives "A", two line breaks and then "B", which is one blank line. The
            // heading is built from WithoutIntegrationName so that it names the matched type. The
            // bullets point to global TAPI, the dial protocol and folder monitoring, because a
            // provider entry of this type has no effect of its own.
            return string.Join(Environment.NewLine,
                WithoutIntegrationName(type) + " – noch keine direkte Anbindung",
                "",
                "Für diese Anlage gibt es in Elledex keine eigene Schnittstelle, ein Eintrag hier bewirkt nichts. Es geht trotzdem:",
                "• Anrufanzeige: über das Windows-TAPI. Den TAPI-Treiber des Herstellers am PC installieren und in der Globalen Konfiguration „TAPI-Protokoll verwenden“ einschalten (Handbuch Teil 1).",
                "• Wählen: über das Protokoll (callto oder tel) aus der Globalen Konfiguration, wenn ein Softphone oder die Herstellersoftware es bedient (Handbuch Teil 3).",
                "• Als Alternative bietet die Ordnerüberwachung eine dateibasierte Anbindung (Handbuch Teil 2).",
                "",
                "Eine direkte Anbindung ist bei Bedarf möglich, bitte bei Lindenberg Systems anfragen.");
        }
        // The AGFEO guide writes out "incomingCall:%NUMBER_NORM%" literally instead of using
        // AgfeoKlickParameter, so change both together. The AGFEO text also inserts
        // Environment.ProcessPath on each call, so it shows the path of the running executable.
        // When that path is null, it shows the plain file name "Elledex.Win.exe".
        return type switch
        {
            PhoneProviderType._3CX => string.Join(Environment.NewLine,
                "3CX – Einrichtung",
                "",
                "In der 3CX (Admin → Integrationen → API):",
                "• Neue API-Anwendung (Dienstprinzipal) anlegen: eine freie Client-ID, die kein Mitarbeiter als Nebenstelle nutzt.",
                "• Den Zugriff auf die 3CX Call Control API für diese Anwendung aktivieren und die Nebenstellen der Mitarbeiter zuordnen (Rolle/Abteilung).",
                "• API-Schlüssel erzeugen und sofort kopieren, er wird nur einmal angezeigt.",
                "",
                "In Elledex:",
                "• URL = Adresse der 3CX, Client-ID und Client-Secret (= API-Schlüssel) eintragen.",
                "• Jeder Mitarbeiter trägt seine Nebenstelle in der eigenen Telefonie-Konfiguration ein.",
                "",
                "Lizenz: Benötigt wird die Funktion „Call Control API“ (XAPI), je nach 3CX-Edition. Aktuellen Stand bei 3CX prüfen.",
                "Leistung: Anrufanzeige und Wählen."),
            PhoneProviderType.Starface => string.Join(Environment.NewLine,
                "STARFACE – Einrichtung",
                "",
                "In der STARFACE:",
                "• Anlage mit STARFACE 8.1 oder neuer. Der UCI-Zugriff (XML-RPC über HTTPS) muss erreichbar sein.",
                "• Jeder Mitarbeiter braucht seinen Benutzer mit Berechtigung für die UCI-Schnittstelle (Anrufe sehen und steuern).",
                "• Bei Anmeldung über Active Directory die Anmeldeart in Elledex entsprechend einstellen.",
                "",
                "In Elledex (global):",
                "• „Anbindung aktiv“ einschalten (bei neuen Einträgen schon gesetzt).",
                "• URL = https://<Anlage> (nur Basisadresse, ohne Pfad), Anmeldeart Lokal oder Active Directory.",
                "",
                "In Elledex (jeder Benutzer, eigene Telefonie-Konfiguration):",
                "• Benutzername, Passwort, Nebenstelle; optional Telefon-ID (leer = primäres Telefon).",
                "",
                "Lizenz: Ob die UCI-Schnittstelle bei Ihrer Anlage lizenzpflichtig ist, bitte bei STARFACE bzw. dem Fachhändler prüfen.",
                "Leistung: Anrufanzeige, Wählen, Annehmen, Auflegen, Weiterleiten, Wähltöne (je nach Telefon und Gesprächszustand).",
                "Stand: Verbindungstest, eingehende Anrufe mit Anzeige, Wählen aus Elledex sowie Beenden und Gesprächsdauer sind an einer echten Anlage beim Kunden getestet. Annehmen, Weiterleiten und Wähltöne sind noch nicht getestet."),
            PhoneProviderType.FritzBox => string.Join(Environment.NewLine,
                "FRITZ!Box – Einrichtung",
                "",
                "An der FRITZ!Box:",
                "• Callmonitor einschalten: an einem angeschlossenen Telefon #96*5* wählen (zum Ausschalten #96*4*).",
                "• Zum Wählen aus Elledex: unter Heimnetz → Netzwerk → Netzwerkeinstellungen den Zugriff für Anwendungen (TR-064) erlauben und einen Benutzer mit dem Recht für Telefonie einrichten.",
                "",
                "In Elledex (global):",
                "• „Anbindung aktiv“ einschalten (bei neuen Einträgen schon gesetzt).",
                "• URL = Adresse der FRITZ!Box (z. B. fritz.box), Port leer = 1012.",
                "• Eigene Rufnummern genau so eintragen, wie sie im Callmonitor erscheinen, mehrere durch Komma.",
                "• Zum Wählen über die FRITZ!Box Benutzer und Passwort (TR-064) eintragen. Wer nur die Anrufanzeige will, schaltet „Wählen über Protokoll“ ein, dann entfallen sie.",
                "",
                "In Elledex (jeder Benutzer, eigene Telefonie-Konfiguration):",
                "• Callmonitor-Kennung (Nebenstelle) und, für Wählen, der Name des Telefons.",
                "",
                "Lizenz: keine.",
                "Leistung: Anrufanzeige; Wählen und Wahl abbrechen nur mit TR-064. Annehmen, Weiterleiten und Wähltöne sind nicht möglich.",
                "Hinweis: Noch nicht an einer echten FRITZ!Box getestet."),
            PhoneProviderType.Asterisk => string.Join(Environment.NewLine,
                "Asterisk – Einrichtung",
                "",
                "Im Asterisk:",
                "• Manager Interface (AMI) in der manager.conf aktivieren und einen Manager-Benutzer mit Passwort anlegen (bei FreePBX: Admin → Asterisk Manager Users).",
                "• Rechte des Benutzers: „call“ (Anrufereignisse) und „originate“ (Wählen), erlaubte Adresse auf den Elledex-Rechner begrenzen.",
                "• Das AMI überträgt Benutzer und Passwort unverschlüsselt, daher nur im internen Netz oder über VPN erreichbar machen.",
                "",
                "In Elledex (global):",
                "• „Anbindung aktiv“ einschalten (bei neuen Einträgen schon gesetzt).",
                "• URL = Adresse des Asterisk-Servers, Port leer = 5038, Benutzer und Passwort des Manager-Benutzers.",
                "• Wähl-Kontext: Dialplan-Kontext zum Wählen (leer = from-internal).",
                "",
                "In Elledex (jeder Benutzer, eigene Telefonie-Konfiguration):",
                "• Nebenstelle (z. B. 100) und optional der Kanal (z. B. PJSIP/100, leer = PJSIP/<Nebenstelle>).",
                "",
                "Lizenz: keine (Open Source).",
                "Leistung: Anrufanzeige, Wählen (Asterisk ruft zuerst das eigene Telefon an), Auflegen, Weiterleiten, Wähltöne. Annehmen ist nur am Telefon möglich.",
                "Hinweis: Noch nicht an einer echten Anlage getestet."),
            PhoneProviderType.Agfeo => string.Join(Environment.NewLine,
                "AGFEO – Einrichtung",
                "",
                "Am Arbeitsplatz-PC:",
                "• AGFEO TK-Suite oder AGFEO Dashboard installieren und mit dem eigenen Benutzer anmelden. Sie registrieren das Wählprotokoll „tksuite“, über das Elledex die Wahl auslöst.",
                "",
                "In der AGFEO-Anlage:",
                "• Beim Benutzer die lizenzabhängige Option „Dashboard-CTI“ aktivieren, sonst kann die Software das Telefon nicht steuern.",
                "• Steuerbar sind AGFEO-Systemtelefone, DECT-IP-Handteile und SIP-Telefone mit CTI-Funktion. Für Systemtelefone die CTI-Option (Freisprechen) in der Anlage einschalten.",
                "",
                "In Elledex:",
                "• Nur einen Eintrag mit dem Typ „AGFEO TK-Suite/Dashboard“ anlegen und „Anbindung aktiv“ einschalten, weitere Angaben sind nicht nötig.",
                "",
                "Anrufanzeige (eingehende Anrufe) über AGFEO Klick, am Arbeitsplatz-PC im AGFEO Dashboard unter „Konten“:",
                "• Neues Konto vom Typ AGFEO Klick anlegen, Name z. B. „Elledex“.",
                $"• „Auszuführendes Programm“: {Environment.ProcessPath ?? "Elledex.Win.exe"}",
                "• Parameter: incomingCall:%NUMBER_NORM%",
                "• „Automatisch zur Rufverfolgung anrufen“ einschalten.",
                $"• Für Zustände (klingelt, verbunden, beendet) und Auflegen/Annehmen gezielt je Gespräch ergänzen, was der Klick-Dialog an Platzhaltern anbietet: {AgfeoKlickStateParameters}",
                "• Elledex muss dabei laufen. Ohne Zustand zeigt Elledex mehrfache Aufrufe für dieselbe Nummer in kurzer Zeit nur einmal an.",
                "",
                "Lizenz: Dashboard-CTI und AGFEO Klick sind lizenzabhängig (Klick-Lizenz in der Anlage). Alternativ läuft die Anrufanzeige über das Windows-TAPI (AGFEO-TSP, die ersten 3 TAPI-Linien sind kostenfrei, weitere per Lizenz).",
                "Leistung: Wählen (TK-Suite), Anrufanzeige (AGFEO Klick), mit Zustandsparametern auch klingelt, verbunden und beendet. Annehmen und Auflegen über das Dashboard 2 (adashboard:accept bzw. hangup). Weiterleiten und Wähltöne gibt es bei dieser Anbindung nicht.",
                "Hinweis: Noch nicht an einer echten Anlage getestet."),
            PhoneProviderType.SiemensHiPath => string.Join(Environment.NewLine,
                "Siemens HiPath / OpenScape – Einrichtung",
                "",
                "In der Anlage (OpenScape Office oder Business):",
                "• Die Gadget-Schnittstelle (Web-Dienst über HTTPS, Port 8802) muss von den Arbeitsplatz-PCs erreichbar sein.",
                "• Jeder Mitarbeiter braucht seinen Benutzer der Anlage mit Rechten für die Telefoniesteuerung (Anrufe sehen und steuern).",
                "",
                "In Elledex (global):",
                "• „Anbindung aktiv“ einschalten (bei neuen Einträgen schon gesetzt).",
                "• URL = Adresse der Anlage, z. B. 192.168.1.10 (Port leer = 8802).",
                "",
                "In Elledex (jeder Benutzer, eigene Telefonie-Konfiguration):",
                "• Benutzername, Passwort, Nebenstelle.",
                "",
                "Lizenz: Ob die Schnittstelle bei Ihrer Anlage lizenzpflichtig ist, bitte beim Hersteller bzw. Fachhändler prüfen.",
                "Leistung: Anrufanzeige, Wählen, Annehmen, Auflegen, Weiterleiten. Wähltöne gibt es bei dieser Anbindung nicht. Eine Amtsholung (Vorwahl für externe Nummern) setzt Elledex nicht voran, die Anlage muss sie selbst ergänzen.",
                "Hinweis: Übernommen aus der funktionierenden Umsetzung in Elledex Phone, in diesem Modul noch nicht an einer echten Anlage getestet."),
            _ => NoProvider
        };
    }

    /// <summary>Kurzanleitung für den Benutzer (ganz wörtlich, keine Fachbegriffe).</summary>
    public static string GetUserGuide(PhoneProviderType type)
    {
        // The same early check runs as in the other two methods. For users the text states that
        // their own entries have no effect and that both call display and dialing depend on the
        // global configuration. Without the check, this type would reach the default arm and
        // receive the NoProvider prompt.
        if (IsWithoutIntegration(type))
        {
            // Only four lines are joined, one of them empty, because the user has nothing to enter
            // for this type. The text only refers to the administrator's global settings. The
            // whole text is fixed and contains no runtime values.
            return string.Join(Environment.NewLine,
                "So funktioniert es",
                "Für Ihre Telefonanlage gibt es in Elledex keine eigene Anbindung, Ihre Angaben hier haben keine Wirkung.",
                "",
                "Anrufanzeige und Wählen laufen über die Einstellungen, die Ihr Administrator in der Globalen Konfiguration vorgenommen hat (TAPI bzw. das Wählprotokoll).");
        }
        // Covers the same six integrated types as GetSetupGuide, here in the order 3CX, Starface,
        // FritzBox, Asterisk, SiemensHiPath, Agfeo, and falls back to NoProvider. Each arm follows
        // the sections "So funktioniert es", "Das müssen Sie tun" and "Probleme?", with empty
        // strings as separators. Unlike the AGFEO setup guide, no runtime value is inserted, so
        // each type always gets the same text. The AGFEO arm quotes the option label „Wählen über
        // Protokoll (callto/tel)“, which DialViaProtocolHelp also contains. Several arms share
        // wording such as „Teste Telefonie-Zugangsdaten“, so a changed label has to be edited in
        // each arm and in the constant.
        return type switch
        {
            PhoneProviderType._3CX => string.Join(Environment.NewLine,
                "So funktioniert es",
                "Elledex zeigt Ihnen eingehende Anrufe mit dem passenden Kontakt an und kann Rufnummern über Ihre Telefonanlage wählen.",
                "",
                "Das müssen Sie tun",
                "• Tragen Sie bei „Nebenstelle“ Ihre eigene Telefonnummer der Anlage ein (z. B. 12).",
                "• Klicken Sie auf „Teste Telefonie-Zugangsdaten“. Erscheint „Verbindung erfolgreich hergestellt“, ist alles bereit.",
                "",
                "Probleme?",
                "Meldet der Test, dass die Nebenstelle unbekannt ist, wenden Sie sich an Ihren Administrator."),
            PhoneProviderType.Starface => string.Join(Environment.NewLine,
                "So funktioniert es",
                "Elledex zeigt Ihnen eingehende Anrufe an und kann Anrufe über Ihr Telefon starten, annehmen und beenden.",
                "",
                "Das müssen Sie tun",
                "• Tragen Sie Ihren Benutzernamen und Ihr Passwort der Telefonanlage ein, wie bei der Anmeldung an der Anlage.",
                "• Bei „Nebenstelle“ steht Ihre eigene Durchwahl.",
                "• „Telefon-ID“ lassen Sie leer, wenn Sie nur ein Telefon haben.",
                "• Klicken Sie auf „Teste Telefonie-Zugangsdaten“.",
                "",
                "Probleme?",
                "Bei „Anmeldung abgelehnt“ stimmen Benutzername oder Passwort nicht. Ihr Administrator kann auch die Berechtigung prüfen."),
            PhoneProviderType.FritzBox => string.Join(Environment.NewLine,
                "So funktioniert es",
                "Elledex zeigt Ihnen eingehende Anrufe an, die über Ihre FRITZ!Box kommen.",
                "",
                "Das müssen Sie tun",
                "• Bei „Nebenstelle“ steht die Kennung Ihres Telefons, wie sie im Callmonitor der FRITZ!Box erscheint. Im Zweifel fragt Ihr Administrator nach.",
                "• Wird auch das Wählen aus Elledex genutzt, tragen Sie bei „Telefon-ID / Telefonname“ den Namen Ihres Telefons ein, wie in der FRITZ!Box.",
                "• Klicken Sie auf „Teste Telefonie-Zugangsdaten“.",
                "",
                "Probleme?",
                "Meldet der Test, dass der Callmonitor nicht antwortet, muss er an der FRITZ!Box eingeschaltet werden (Telefon: #96*5*)."),
            PhoneProviderType.Asterisk => string.Join(Environment.NewLine,
                "So funktioniert es",
                "Elledex zeigt Ihnen eingehende Anrufe an. Beim Wählen aus Elledex klingelt zuerst Ihr Telefon, nach dem Abheben wird die Nummer gewählt.",
                "",
                "Das müssen Sie tun",
                "• Tragen Sie bei „Nebenstelle“ Ihre eigene Durchwahl ein (z. B. 100).",
                "• Weicht der Telefontyp ab, steht bei „Telefon-ID / Telefonname“ der Name Ihres Telefons in der Anlage (z. B. PJSIP/100). Sonst bleibt das Feld leer.",
                "• Klicken Sie auf „Teste Telefonie-Zugangsdaten“.",
                "",
                "Probleme?",
                "Antwortet die Anlage nicht, wenden Sie sich an Ihren Administrator."),
            PhoneProviderType.SiemensHiPath => string.Join(Environment.NewLine,
                "So funktioniert es",
                "Elledex zeigt Ihnen eingehende Anrufe an und kann Anrufe über Ihr Telefon starten, annehmen und beenden.",
                "",
                "Das müssen Sie tun",
                "• Tragen Sie Ihren Benutzernamen und Ihr Passwort der Telefonanlage ein.",
                "• Bei „Nebenstelle“ steht Ihre eigene Durchwahl.",
                "• Klicken Sie auf „Teste Telefonie-Zugangsdaten“.",
                "",
                "Probleme?",
                "Bei „Benutzername oder Passwort unbekannt“ prüfen Sie die Angaben, Ihr Administrator kann auch die Berechtigung prüfen."),
            PhoneProviderType.Agfeo => string.Join(Environment.NewLine,
                "So funktioniert es",
                "Wenn Sie in Elledex auf eine Rufnummer klicken, wählt Ihr AGFEO-Telefon diese Nummer. Bei einem eingehenden Anruf zeigt Elledex den Anrufer an, sobald Ihr Administrator AGFEO Klick eingerichtet hat.",
                "",
                "Das müssen Sie tun",
                "• Auf Ihrem PC müssen AGFEO TK-Suite oder AGFEO Dashboard installiert und angemeldet sein.",
                "• Wählt bei Ihnen die AGFEO-Software nicht, schalten Sie „Wählen über Protokoll (callto/tel)“ ein. Elledex wählt dann über das Programm, das Windows für Telefonlinks eingerichtet hat.",
                "• Klicken Sie auf „Teste Telefonie-Zugangsdaten“: Der Test prüft, ob die AGFEO-Software gefunden wird.",
                "",
                "Probleme?",
                "Wählt das Telefon nicht, ist das Dashboard vermutlich nicht angemeldet oder Ihr Benutzer ist in der Anlage nicht für die Steuerung freigegeben."),
            _ => NoProvider
        };
    }
}
