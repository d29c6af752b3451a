using System.Threading.Tasks;

namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

/// <summary>
/// Enthält alle für eine produktive 3CX-Anbindung erforderlichen Einstellungen.
/// </summary>
public sealed class ThreeCxConnectionOptions
{
    /// <summary>
    /// Stabiler Bezeichner der Verbindung innerhalb der ausgelösten Ereignisse. Wird keiner angegeben,
    /// erzeugt der Provider einen eigenen Wert. Eindeutige Werte empfehlen sich, wenn mehrere Verbindungen
    /// aktiv parallel betrieben und Ereignisse fachlich zugeordnet werden sollen.
    /// </summary>
    public string ConnectionId { get; init; } = string.Empty;

    /// <summary>
    /// Exakte Adresse der 3CX-Appliance, z. B. "https://192.168.97.1:5001".
    /// </summary>
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>
    /// Confidential Client ID mit callcontrol.read und optional archive.read.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    /// <summary>Vom 3CX-XAPI-Client ausgestelltes Geheimnis. Nicht protokollieren.</summary>
    public string ClientSecret { get; init; } = string.Empty;

    /// <summary>3CX-Digitalleitung, deren Sammelprotokoll gelesen wird, z. B. "1000".</summary>
    public string Extension { get; init; } = string.Empty;

    /// <summary>Bedingtes Aktualisierungsintervall. Der Standard entspricht der 3CX-Empfehlung.</summary>
    public TimeSpan PollingInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Timeout für den gesamten HTTP-Lauf; WebSocket-Verbindungen laufen bis zum Abbruch.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximale Antwortzeit von MakeCall. Der Wert wird an 3CX übergeben und als harte
    /// Client-Obergrenze für die Klingelphase begrenzt. Die Vorgabe entspricht dem früheren 3CX-Wert
    /// "Timeout" über die Desktop-App und wird zusätzlich als LAN-Standard geführt.
    /// </summary>
    public TimeSpan CallControlTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// WebSocket bleibt aktiv, sobald die Verbindung geöffnet ist; ein Ausfall löst von selbst
    /// einen Polling-Lauf aus.
    /// </summary>
    public bool EnableLiveEvents { get; init; } = true;

    /// <summary>Call Control für MakeCall/DropCall verwenden.</summary>
    public bool EnableCallControl { get; init; }

    /// <summary>3CX-Aufzeichnungsarchiv anstelle des 3CX-Desktop-Dialogs verwenden.</summary>
    public bool EnableArchive { get; init; }

    /// <summary>3CX-Anmeldeverfahren für das Aufzeichnungsarchiv.</summary>
    public ThreeCxArchiveAuthenticationMode ArchiveAuthenticationMode { get; init; }

    /// <summary>3CX-Archivbenutzer; bevorzugt als Windows-DPAPI-Geheimnis gespeichert.</summary>
    public string ArchiveUsername { get; init; } = string.Empty;

    /// <summary>Kennwort einer dedizierten Nebenstelle. Niemals protokollieren.</summary>
    public string ArchivePassword { get; init; } = string.Empty;

    /// <summary>Sicherheitscode einer dedizierten Nebenstelle. Niemals protokollieren.</summary>
    public string ArchiveSecurityCode { get; init; } = string.Empty;

    /// <summary>
    /// Stellt ein OAuth-Bearer-Token für das 3CX-Archiv bereit. Der Aufrufer behandelt das Token
    /// als Anmeldedaten: nicht protokollieren, nicht in Konfigurationsdateien speichern.
    /// </summary>
    public Func<bool, CancellationToken, Task<string>>? ArchiveAccessTokenProvider { get; init; }

    /// <summary>
    /// Optionaler Speicher für aus OAuth gewonnene Archiv-Sitzungsdaten.
    /// Er muss Bearer- und aus dem Login übernommene Cookie-Daten behandeln wie Anmeldedaten: Die
    /// Implementierung ist für Schutz im Ruhezustand verantwortlich.
    /// </summary>
    public ITelephonySessionStore? SessionStore { get; init; }

    /// <summary>Obergrenze für lokal gelesene Aufzeichnungen. Standard: 512 MiB.</summary>
    public long MaxRecordingBytes { get; init; } = 512L * 1024 * 1024;
}
