using Elledex.Module.BusinessObjects.Config;
using System.Linq; using System.Text;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;

namespace Elledex.Phone.Module.Win.Telephony;

/// <summary>Gemeinsame Hilfsroutinen der Telephony-Treiber: Nummernnormalisierung, XML-Parsing, Keep-Alive, Sicherheitslimits.</summary>
internal static class PhoneProviderHelper {
	/// <summary>Kappt sehr lange Anbieter-Antworten auf 2000 Zeichen.</summary>
	internal static string Shorten(string text) =>
		text.Length > 2000 ? text.Substring(0, 2000) + " … (gekürzt)" : text;

	/// <summary>Schreibt eine Diagnosemeldung, wenn der Trace-Level mindestens FILE ist.</summary>
	internal static void Log(string provider, string text) {
		// Tracing failures are swallowed so that writing a diagnostic can never break a telephony
		// operation.
		try {
			if (Elledex.Module.ElledexTracing.TraceLevel >= System.Diagnostics.TraceLevel.Warning)
				DevExpress.Persistent.Base.Tracing.Tracer.LogError(provider + "-Diagnose: " + text);
		} catch {
		}
	}

	/// <summary>Maskiert Telefonnummern in Fehlertexten: nur die letzten fünf Ziffern bleiben sichtbar.</summary>
	internal static string MaskNumber(string number) {
		// Null, empty or blank input yields an empty string rather than an exception.
		if (string.IsNullOrWhiteSpace(number))
			return string.Empty;
		var digits = new string(number.ToArray().Where(char.IsDigit).ToArray());
		// Only digits are kept, so "+49 (30) 1234-5678" becomes "...45678"; five digits or fewer
		// are returned unmasked.
		return digits.Length > 5 ? "..." + digits.Substring(digits.Length - 5) : digits;
	}

	/// <summary>Wählt die dialfähige Zeichenmenge; erlaubte Sonderzeichen der Anlagen sind *# sowie ein führendes +, Leerzeichen/-()/ werden entfernt.</summary>
	internal static string NormalizeDialNumber(string number) {
		// The raw length is capped before the loop so oversized input is rejected without scanning
		// it.
		if (string.IsNullOrWhiteSpace(number) || number.Length > 128)
			throw new ArgumentException("Zielnummer fehlt oder ist zu lang.");
		var sb = new StringBuilder();
		foreach (var c in number) {
			// A plus is accepted only as the first kept character, since separators are dropped
			// before counting; "+ 49+1" fails at the second plus.
			if (c is >= '0' and <= '9' || c is '*' or '#' || (c == '+' && sb.Length == 0)) sb.Append(c);		else if (c is ' ' or '-' or '(' or ')' or '/') continue;		else throw new ArgumentException("Ungültiges Zeichen in der Zielnummer.");	
		}
		// Rejects results with no digit, such as "*#" alone, and cleaned numbers longer than 64
		// characters.
		if (sb.Length == 0 || sb.Length > 64 || !sb.ToString().Any(c => c is >= '0' and <= '9'))
			throw new ArgumentException("Ungültige Zielnummer.");
		return sb.ToString();
	}

	/// <summary>Parst anlagen­seitige XML-Antworten ohne DTD/Entity-Auflösung (XXE-Schutz gegen manipulierte Anlagen-Antworten).</summary>
	internal static XDocument ParseXml(string xml) {
		// A DTD in the reply throws instead of being processed, and the document size is capped at
		// four million characters.
		var settings = new XmlReaderSettings {
			DtdProcessing = DtdProcessing.Prohibit,
			XmlResolver = null,
			MaxCharactersInDocument = 4 * 1024 * 1024
		};
		using (var sr = new StringReader(xml))
		using (var reader = XmlReader.Create(sr, settings))
			return XDocument.Load(reader);
	}

	/// <summary>DTMF-Wähltöne: nur 0–9*#A–D zulassen.</summary>
	internal static string NormalizeDtmf(string digits) {
		// Lowercase a-d and any separators are rejected, not converted or stripped; the input is
		// returned unchanged.
		if (string.IsNullOrEmpty(digits) || digits.Length > 64 || digits.Any(c => "0123456789*#ABCD".IndexOf(c) < 0))
			throw new ArgumentException("Ungültige DTMF-Zeichenfolge.");
		return digits;
	}

	/// <summary>Stabiler Zuordnungsschlüssel: Nummer ohne Formatierungszeichen.</summary>
	internal static string NumberKey(string number) =>
		(number ?? string.Empty).Trim().Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");

	/// <summary>ConnectionId aus dem Konfigurationsobjekt; leerer Wert fällt auf den übergebenen Ersatzwert zurück.</summary>
	internal static string ConnectionId(PhoneProviderConfig cfg, string fallback) =>
		string.IsNullOrWhiteSpace(cfg.ConnectionId) ? fallback : cfg.ConnectionId;

	/// <summary>Kurz­fassung einer Ausnahme für die sichtbare Verbindungsprüfung.</summary>
	internal static string SafeMessage(this Exception ex) {	switch (ex) {	case TelephonyApiException te: return te.Message;	case OperationCanceledException: return "Zeitüberschreitung: Die Anlage antwortet nicht.";	default: return ex.GetType().Name + ": " + ex.Message;	}	}

	/// <summary>Aktiviert TCP-Keep-Alive: 60 s Leerlauf, 10 s Abstand zwischen den Proben, 3 Wiederholungen.</summary>
	internal static void EnableKeepAlive(TcpClient client) {
		try {
			// Any socket option failure is ignored, so the connection still works without
			// keep-alive.
			var sock = client.Client;
			sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
			// The time values are in seconds.
			sock.SetSocketOption(SocketOptionLevel.Tcp, (SocketOptionName)3 /* TcpKeepAliveTime */, 60);
			sock.SetSocketOption(SocketOptionLevel.Tcp, (SocketOptionName)17 /* TcpKeepAliveInterval */, 10);
			sock.SetSocketOption(SocketOptionLevel.Tcp, (SocketOptionName)16 /* TcpKeepAliveRetryCount */, 3);
		} catch {
		}
	}
}
