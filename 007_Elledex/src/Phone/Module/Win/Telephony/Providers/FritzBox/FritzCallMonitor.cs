/*
 * Follows calls through the FRITZ!Box call monitor, a TCP text stream of semicolon-separated
 * lines. FritzCallMonitor opens one connection per session and decodes the UTF-8 bytes into lines.
 * Each line goes to a FritzCallMonitorState created fresh for that session, and the monitor raises
 * the event it returns. The state keeps open calls by connection id, filtered to the configured
 * local numbers and extension, and hands out copies rather than the tracked objects. When a
 * session ends, whether by error, remote close or cancellation, each tracked call is marked ended
 * and the table is cleared.
 */
using System.Threading.Tasks;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Elledex.Phone.Module.Win.Telephony.Providers.FritzBox;

internal sealed class FritzCallMonitor : PhoneLiveSourceBase {
    private readonly string _host, _extension, _localNumbers;
    private readonly int _port;
    private TcpClient? _client;
    /// <summary>
    /// Guards _client between the session, which sets and clears it, and CloseCurrentClient, which
    /// runs from the cancellation callback.
    /// </summary>
    private readonly object _clientGate = new();
    internal FritzCallMonitor(string connectionId, string host, int port, string extension, string localNumbers) : base(connectionId, @"FRITZ!Box") {
        _host = host; _port = port; _extension = extension; _localNumbers = localNumbers;
        // Building a throwaway state validates the local numbers when the monitor is constructed,
        // throwing InvalidDataException if none remain, instead of failing at the first session.
        _ = new FritzCallMonitorState(extension, localNumbers, connectionId);
    }

    protected override async Task RunSessionAsync(CancellationToken cancellationToken) {
        var state = new FritzCallMonitorState(_extension, _localNumbers, ConnectionId);
        using var client = new TcpClient(); PhoneProviderHelper.EnableKeepAlive(client);
        lock (_clientGate) { _client = client; }
        // Cancellation closes the socket so that a pending connect or read ends instead of waiting
        // for data.
        using var close = cancellationToken.Register(CloseCurrentClient);
        try {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // The filter tells the 5-second timeout apart from the caller's cancellation, and only
            // the timeout becomes a TimeoutException.
            try { await client.ConnectAsync(_host, _port, timeout.Token).ConfigureAwait(false); } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new TimeoutException("FRITZ!Box-Callmonitor antwortet nicht."); }
            SetConnected(true);
            using NetworkStream stream = client.GetStream(); var bytes = new byte[2048]; var chars = new char[2048];
            // The Decoder holds an incomplete UTF-8 sequence that is split across two reads and
            // finishes it on the next read.
            var decoder = Encoding.UTF8.GetDecoder(); var current = new StringBuilder();
            while (true) {
                int read = await stream.ReadAsync(bytes, cancellationToken).ConfigureAwait(false);
                // Zero bytes means the box closed the stream; this is raised as an error so that
                // the session ends.
                if (read == 0) throw new IOException("FRITZ!Box-Callmonitor hat die Verbindung geschlossen.");
                int count = decoder.GetChars(bytes, 0, read, chars, 0);
                foreach (char c in chars.AsSpan(0, count).ToArray()) {
                    // Lines end at '\n' with any trailing '\r' dropped; a line that grows beyond
                    // 16384 characters without a '\n' aborts the session.
                    if (c == '\n') { TapiCallEventArgs? e = state.ProcessLine(current.ToString().TrimEnd('\r')); current.Clear(); if (e != null) Raise(e); } else { current.Append(c); if (current.Length > 16 * 1024) throw new InvalidDataException("Callmonitor-Zeile ist zu lang."); }
                }
            }
        } catch (Exception) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
        finally { lock (_clientGate) { _client = null; } state.EndAll(); }
    }

    private void CloseCurrentClient() { lock (_clientGate) _client?.Close(); }
}

internal sealed class FritzCallMonitorState {
    /// <summary>
    /// Random prefix for CallId, one per state, so that connection ids the box reuses in a later
    /// session produce different call ids.
    /// </summary>
    private readonly string _session = Guid.NewGuid().ToString("N");
    private readonly string _extension;
    private readonly HashSet<string> _numbers;
    private readonly Dictionary<string, TapiCallEventArgs> _calls = new(StringComparer.Ordinal);
    internal FritzCallMonitorState(string extension, string localNumbers, string connectionId) {
        _extension = extension;
        // Numbers are split at ',' or ';' and keyed through NumberKey; keys that come out empty
        // are dropped before the count check.
        _numbers = new HashSet<string>(localNumbers.Split([',', ';']).Select(PhoneProviderHelper.NumberKey), StringComparer.Ordinal); _numbers.Remove(string.Empty);
        if (_numbers.Count == 0) throw new InvalidDataException("Eigene Rufnummern fehlen.");
    }

    /// <summary>
    /// Marks each tracked call Ended with ProviderState SessionEnd, returns copies in a list and
    /// leaves the table empty.
    /// </summary>
    internal IReadOnlyList<TapiCallEventArgs> EndAll() {
        var ended = new List<TapiCallEventArgs>();
        foreach (TapiCallEventArgs call in _calls.Values) { call.State = CallState.Ended; call.ProviderState = "SessionEnd"; call.Timestamp = DateTime.Now; ended.Add(Copy(call)); }
        _calls.Clear(); return ended;
    }

    internal TapiCallEventArgs? ProcessLine(string line) {
        // Lines with fewer than four fields, or whose third field is not a non-negative integer,
        // are ignored; the field text itself serves as the dictionary key.
        string[] f = line.Split(';'); if (f.Length < 4 || !long.TryParse(f[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long phoneId) || phoneId < 0) return null;
        _calls.TryGetValue(f[2], out TapiCallEventArgs? existing);
        switch (f[1]) {
            case "RING":
            case "CALL": {
                // RING needs six fields and CALL seven. For example,
                // "t;CALL;3;12;4711;0301234;SIP0" with 4711 configured and extension 12 becomes an
                // outgoing Dialing call from 4711 to 0301234.
                bool outbound = f[1] == "CALL"; if (f.Length < (outbound ? 7 : 6)) return null;
                if (!_numbers.Contains(PhoneProviderHelper.NumberKey(f[4]))) return null;
                if (outbound && f[3] != _extension) return null;
                // A repeated RING or CALL for the same id replaces the tracked entry with a new
                // one.
                existing = new TapiCallEventArgs { CallId = _session + ":" + f[2], CallerId = outbound ? f[4] : f[3], CalledId = outbound ? f[5] : f[4], LineName = _extension, State = outbound ? CallState.Dialing : CallState.Ringing, Direction = outbound ? CallDirection.Outgoing : CallDirection.Incoming, ProviderState = f[1], Timestamp = DateTime.Now };
                _calls[f[2]] = existing; break;
            }
            case "CONNECT":
                if (f.Length < 5 || existing == null) return null;
                // CONNECT at this extension marks the call Connected. At any other extension it is
                // reported once as OnHold and dropped, so a later DISCONNECT for that id returns
                // nothing.
                existing.State = string.Equals(f[3], _extension, StringComparison.Ordinal) ? CallState.Connected : CallState.OnHold;
                existing.ProviderState = f[1]; existing.Timestamp = DateTime.Now; if (!string.Equals(f[3], _extension, StringComparison.Ordinal)) _calls.Remove(f[2]); break;
            case "DISCONNECT":
                if (existing == null) return null;
                existing.State = CallState.Ended; existing.ProviderState = f[1]; existing.Timestamp = DateTime.Now; _calls.Remove(f[2]); break;
            default: return null;
        }
        return Copy(existing);
    }

    /// <summary>
    /// Field-by-field copy, so later state changes on the tracked call don't alter events that were
    /// already raised.
    /// </summary>
    private static TapiCallEventArgs Copy(TapiCallEventArgs e) => new() { CallId = e.CallId, LegId = e.LegId, CallerId = e.CallerId, CalledId = e.CalledId, LineName = e.LineName, State = e.State, Direction = e.Direction, ProviderState = e.ProviderState, Timestamp = e.Timestamp };
}
