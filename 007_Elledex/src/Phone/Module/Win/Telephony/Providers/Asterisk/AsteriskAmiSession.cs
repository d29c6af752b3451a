/*
 * Speaks AMI over a raw TCP connection. RunSessionAsync logs in with call events, publishes the
 * connection as live and loops over incoming messages. Responses with an ActionID complete the
 * waiter that SendActionAsync registered; every other message goes to the call tracker, and any
 * call it returns is raised. Actions share the live connection, write one at a time and wait at
 * most 15 seconds for their response. When the loop ends, pending actions fail and every tracked
 * call is reported ended.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Elledex.Phone.Module.Win.Telephony.Providers.Asterisk;

/// <summary>
/// One connection to the Asterisk Manager Interface (AMI, TCP, text messages of "Key: Value"
/// lines ended by an empty line). The live session logs in, receives the call events of the
/// extension (evaluated by <see cref="AsteriskCallTracker"/>) and carries the actions: dialling
/// (Originate), hanging up, blind transfer and DTMF.
/// </summary>
internal sealed class AsteriskAmiSession : PhoneLiveSourceBase, ICallControlProvider, ICallActionProvider
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _userName;
    private readonly string _secret;
    private readonly string _extension;
    private readonly string _channel;
    private readonly string _dialContext;
    private readonly AsteriskCallTracker _tracker;
    /// <summary>
    /// Lets only one writer use the stream at a time, so the lines of two concurrent actions never
    /// interleave into one message.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Guards _pending, which both the read loop and calling threads change.
    /// </summary>
    private readonly object _pendingGate = new();
    /// <summary>
    /// Maps each ActionID to the waiter for its response; an entry exists only while its
    /// SendActionAsync call is running.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<IReadOnlyDictionary<string, string>>> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Null while there is no logged-in session; always accessed with Volatile so other threads see
    /// the current connection.
    /// </summary>
    private Connection? _live;
    /// <summary>
    /// Increased atomically, so action ids stay unique even when actions are sent from several
    /// threads.
    /// </summary>
    private long _actionCounter;

    internal AsteriskAmiSession(string connectionId, string host, int port, string userName, string secret,
        string extension, string channel, string dialContext)
        : base(connectionId, AsteriskPhoneProvider.ConnectionIdDefault)
    {
        _host = host;
        _port = port;
        _userName = userName;
        // A missing secret is sent as an empty Secret value instead of being rejected.
        _secret = secret ?? string.Empty;
        _extension = extension;
        _channel = channel;
        _dialContext = dialContext;
        _tracker = new AsteriskCallTracker(extension);
    }

    /// <summary>
    /// True for a value that can be sent as an AMI header value without changing the message:
    /// 1 to 80 characters of letters, digits and _ - + * # . / @ (no spaces, colons or line breaks).
    /// </summary>
    internal static bool IsSafeToken(string? value)
        => !string.IsNullOrEmpty(value) && value.Length <= 80
           && value.All(c => char.IsLetterOrDigit(c) && c < 128 || "_-+*#./@".IndexOf(c) >= 0);

    public TelephonyCapabilities ActionCapabilities
        => TelephonyCapabilities.HangUp | TelephonyCapabilities.Transfer | TelephonyCapabilities.Dtmf;

    /// <summary>Connects, logs in without events and logs off again.</summary>
    internal async Task TestLoginAsync(CancellationToken cancellationToken)
    {
        using var connection = await Connection.OpenAsync(_host, _port, cancellationToken).ConfigureAwait(false);
        var actionId = NextActionId();
        await connection.WriteAsync(LoginMessage(actionId, eventsOn: false), cancellationToken).ConfigureAwait(false);
        // Reads the response directly because no read loop runs for this test connection; events
        // arriving before it are skipped.
        EnsureSuccess(await connection.ReadResponseAsync(actionId, cancellationToken).ConfigureAwait(false), "Anmeldung");
        // Logoff is sent without waiting for its reply; the connection is then disposed by the
        // using statement.
        await connection.WriteAsync(new[] { ("Action", "Logoff"), ("ActionID", NextActionId()) }, cancellationToken).ConfigureAwait(false);
    }

    protected override async Task RunSessionAsync(CancellationToken cancellationToken)
    {
        using var connection = await Connection.OpenAsync(_host, _port, cancellationToken).ConfigureAwait(false);
        var loginId = NextActionId();
        await connection.WriteAsync(LoginMessage(loginId, eventsOn: true), cancellationToken).ConfigureAwait(false);
        EnsureSuccess(await connection.ReadResponseAsync(loginId, cancellationToken).ConfigureAwait(false), "Anmeldung");

        // Published only after a successful login, so actions sent before this point fail with
        // "nicht verbunden".
        Volatile.Write(ref _live, connection);
        SetConnected(true);
        try
        {
            // ReadLineAsync takes no token, so disposing the connection on cancellation is what
            // breaks a blocked read.
            using (cancellationToken.Register(connection.Dispose))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // A server-side close turns into an exception that ends the session instead of
                    // a silent return.
                    var message = await connection.ReadMessageAsync(cancellationToken).ConfigureAwait(false)
                        ?? throw new IOException("Die Asterisk-Verbindung wurde getrennt, es wird neu verbunden.");
                    Dispatch(message);
                }
            }
        }
        finally
        {
            // Cleared before pending actions are failed, so any new action fails at once instead
            // of waiting on a dead connection.
            Volatile.Write(ref _live, null);
            FailPending(new IOException("Die Asterisk-Verbindung wurde getrennt."));
            // Calls still tracked get an end event, so no call appears to stay active after the
            // connection is lost.
            foreach (var ended in _tracker.EndAll())
                Raise(ended);
        }
    }

    public async Task StartCallAsync(CallStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The number is normalised and then checked, so anything with spaces, colons or line
        // breaks is refused before a message is built.
        var number = PhoneProviderHelper.NormalizeDialNumber(request.Destination);
        if (!IsSafeToken(number)) throw new ArgumentException("Ungültige Zielnummer.");
        // The prefix plus 32 hex digits becomes the new channel's Uniqueid. It is registered with
        // the tracker before sending, so events for the call can be matched even when they arrive
        // before the response.
        var uniqueId = AsteriskCallTracker.OriginatePrefix + Guid.NewGuid().ToString("N");
        _tracker.ExpectOriginated(uniqueId, number);
        IReadOnlyDictionary<string, string> response;
        try
        {
            // The own phone rings first; when it is answered Asterisk dials the number in the
            // dial context. ChannelId makes the new channel's Uniqueid known in advance.
            response = await SendActionAsync(new[]
            {
                ("Action", "Originate"),
                ("Channel", _channel),
                ("Exten", number),
                ("Context", _dialContext),
                ("Priority", "1"),
                ("CallerID", _extension),
                ("ChannelId", uniqueId),
                ("Timeout", "30000"),
                ("Async", "true"),
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // A connection error during the action leaves it unclear whether Asterisk already
            // started dialling, so the caller gets an outcome-unknown error instead of a plain
            // failure.
            _tracker.ForgetOriginated(uniqueId);
            throw new PhoneDialOutcomeUnknownException("Asterisk", exception);
        }
        catch
        {
            // Any other failure, including the response timeout, forgets the expected call and
            // passes the error on unchanged.
            _tracker.ForgetOriginated(uniqueId);
            throw;
        }
        // With Async true, Success only means that Asterisk accepted the request. A rejection
        // forgets the expected call first and then lets EnsureSuccess throw with the server's
        // message.
        if (!IsSuccess(response))
        {
            _tracker.ForgetOriginated(uniqueId);
            EnsureSuccess(response, "Wählen");
        }
    }

    public Task AnswerAsync(string callId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Asterisk kann ein Gespräch über AMI nicht annehmen; bitte am Telefon annehmen.");

    public async Task HangUpAsync(string callId, CancellationToken cancellationToken = default)
    {
        // Throws before anything is sent when the call is unknown or its channel name is not a
        // safe token.
        var channel = ChannelOf(callId);
        EnsureSuccess(await SendActionAsync(new[] { ("Action", "Hangup"), ("Channel", channel) }, cancellationToken).ConfigureAwait(false), "Auflegen");
    }

    /// <summary>Blind transfer: the party connected with the own channel is sent to the destination.</summary>
    public async Task TransferAsync(string callId, string destination, CancellationToken cancellationToken = default)
    {
        var channel = ChannelOf(callId);
        var number = PhoneProviderHelper.NormalizeDialNumber(destination);
        if (!IsSafeToken(number)) throw new ArgumentException("Ungültige Zielnummer.");
        EnsureSuccess(await SendActionAsync(new[]
        {
            ("Action", "BlindTransfer"),
            ("Channel", channel),
            ("Exten", number),
            ("Context", _dialContext),
        }, cancellationToken).ConfigureAwait(false), "Weiterleiten");
    }

    public async Task SendDigitsAsync(string callId, string digits, CancellationToken cancellationToken = default)
    {
        var channel = ChannelOf(callId);
        // One PlayDTMF action per digit, each awaited in turn; the first rejected digit stops the
        // rest.
        foreach (var digit in PhoneProviderHelper.NormalizeDtmf(digits))
        {
            EnsureSuccess(await SendActionAsync(new[] { ("Action", "PlayDTMF"), ("Channel", channel), ("Digit", digit.ToString()) }, cancellationToken).ConfigureAwait(false), "Tonwahl");
        }
    }

    protected override ValueTask OnDisposeAsync()
    {
        // Disposing the live connection also ends a running read loop, which then cleans up in its
        // finally block.
        Volatile.Read(ref _live)?.Dispose();
        _writeGate.Dispose();
        return ValueTask.CompletedTask;
    }

    private string ChannelOf(string callId)
    {
        var channel = _tracker.ChannelOf(callId);
        // The channel name comes from server events and goes back out as a header value, so it is
        // checked as well.
        if (channel is null || !IsSafeToken(channel))
            throw new InvalidOperationException("Das Gespräch ist nicht (mehr) bekannt.");
        return channel;
    }

    private (string, string)[] LoginMessage(string actionId, bool eventsOn) => new[]
    {
        ("Action", "Login"),
        ("ActionID", actionId),
        ("Username", _userName),
        ("Secret", _secret),
        ("Events", eventsOn ? "call" : "off"),
    };

    /// <summary>
    /// Produces ids such as the originate prefix followed by "a1", "a2" and so on.
    /// </summary>
    private string NextActionId() => AsteriskCallTracker.OriginatePrefix + "a" + Interlocked.Increment(ref _actionCounter).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Sends an action over the live connection and waits for its response.</summary>
    private async Task<IReadOnlyDictionary<string, string>> SendActionAsync((string Key, string Value)[] fields, CancellationToken cancellationToken)
    {
        var connection = Volatile.Read(ref _live) ?? throw new InvalidOperationException("Asterisk ist nicht über AMI verbunden.");
        var actionId = NextActionId();
        // Continuations run asynchronously so that the awaiting caller does not continue on the
        // read loop's thread inside Dispatch.
        var completion = new TaskCompletionSource<IReadOnlyDictionary<string, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a response that arrives quickly still finds its waiter.
        lock (_pendingGate) _pending[actionId] = completion;
        try
        {
            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The ActionID header is appended last, after the given fields.
                await connection.WriteAsync(fields.Append(("ActionID", actionId)).ToArray(), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 15-second limit counts from after the write; when it expires, or the caller
            // cancels, the await throws TaskCanceledException.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using (timeout.Token.Register(() => completion.TrySetCanceled()))
            {
                return await completion.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            // Removed in every outcome, so a response that arrives late finds no waiter and is
            // dropped.
            lock (_pendingGate) _pending.Remove(actionId);
        }
    }

    private void Dispatch(IReadOnlyDictionary<string, string> message)
    {
        // Responses whose ActionID has no pending waiter, such as the login response or a
        // timed-out action, are dropped here and never reach the tracker.
        if (message.ContainsKey("Response") && message.TryGetValue("ActionID", out var actionId))
        {
            TaskCompletionSource<IReadOnlyDictionary<string, string>>? completion;
            lock (_pendingGate) _pending.TryGetValue(actionId, out completion);
            completion?.TrySetResult(message);
            return;
        }
        var call = _tracker.Process(message);
        if (call is not null)
            Raise(call);
    }

    private void FailPending(Exception error)
    {
        TaskCompletionSource<IReadOnlyDictionary<string, string>>[] pending;
        // Takes a snapshot under the lock and completes the waiters outside it.
        lock (_pendingGate) pending = _pending.Values.ToArray();
        foreach (var completion in pending)
            completion.TrySetException(error);
    }

    private static bool IsSuccess(IReadOnlyDictionary<string, string> response)
        => response.TryGetValue("Response", out var value) && string.Equals(value, "Success", StringComparison.OrdinalIgnoreCase);

    private static void EnsureSuccess(IReadOnlyDictionary<string, string> response, string action)
    {
        if (IsSuccess(response)) return;
        response.TryGetValue("Message", out var message);
        // Produces text such as "Asterisk: Auflegen abgelehnt: " followed by the server's Message,
        // or just "abgelehnt." when the server gives none.
        throw new InvalidOperationException($"Asterisk: {action} abgelehnt{(string.IsNullOrWhiteSpace(message) ? "." : ": " + message)}");
    }

    /// <summary>The TCP connection with AMI's line framing.</summary>
    private sealed class Connection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly StreamReader _reader;
        private readonly Stream _stream;

        private Connection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            // Uses UTF-8 without a byte order mark; leaveOpen is set because the stream belongs to
            // the TcpClient, which is disposed separately.
            _reader = new StreamReader(_stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        }

        internal static async Task<Connection> OpenAsync(string host, int port, CancellationToken cancellationToken)
        {
            var client = new TcpClient();
            try
            {
                // ConnectAsync takes no token here, so closing the client is what aborts a pending
                // connect when the token is cancelled.
                using (cancellationToken.Register(client.Close))
                {
                    await client.ConnectAsync(host, port).ConfigureAwait(false);
                }
                // Covers a connect that succeeded just as the token was cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                PhoneProviderHelper.EnableKeepAlive(client);
                var connection = new Connection(client);
                // The server greets with one line such as "Asterisk Call Manager/5.0.1".
                var banner = await connection._reader.ReadLineAsync().ConfigureAwait(false);
                // A server that does not greet with the AMI banner is refused before any login
                // data is sent.
                if (banner is null || !banner.StartsWith("Asterisk Call Manager", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Der Server meldet sich nicht als Asterisk Manager Interface.");
                return connection;
            }
            catch
            {
                // On any failure the client, and with it the stream, is released before the error
                // propagates.
                client.Dispose();
                throw;
            }
        }

        internal async Task WriteAsync((string Key, string Value)[] fields, CancellationToken cancellationToken)
        {
            var sb = new StringBuilder();
            foreach (var (key, value) in fields)
            {
                var text = value ?? string.Empty;
                // A CR or LF would end the header line, or the whole message, early, so such
                // values are rejected.
                if (text.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                    throw new ArgumentException("Zeilenumbruch in einem AMI-Wert.", key);
                sb.Append(key).Append(": ").Append(text).Append("\r\n");
            }
            // The empty line terminates the AMI message.
            sb.Append("\r\n");
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            await _stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>The next message; null when the server closed the connection.</summary>
        internal async Task<IReadOnlyDictionary<string, string>?> ReadMessageAsync(CancellationToken cancellationToken)
        {
            var message = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await _reader.ReadLineAsync().ConfigureAwait(false);
                // Null means the end of the stream, so the half-read message is discarded.
                if (line is null) return null;
                if (line.Length == 0)
                {
                    // Blank lines before a message's first header are skipped rather than returned
                    // as empty messages.
                    if (message.Count > 0) return message;
                    continue;
                }
                var colon = line.IndexOf(':');
                // Lines without a key, either with no colon or starting with one, are ignored.
                if (colon <= 0) continue;
                // A repeated key keeps its first value.
                var key = line.Substring(0, colon).Trim();
                if (!message.ContainsKey(key))
                    message[key] = line.Substring(colon + 1).Trim();
            }
        }

        /// <summary>Reads until the response to the action id arrives (events before it are skipped).</summary>
        internal async Task<IReadOnlyDictionary<string, string>> ReadResponseAsync(string actionId, CancellationToken cancellationToken)
        {
            while (true)
            {
                var message = await ReadMessageAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new IOException("Die Asterisk-Verbindung wurde während der Anmeldung getrennt.");
                // Any other message, such as an event or another action's response, is discarded
                // while waiting.
                if (message.ContainsKey("Response") && message.TryGetValue("ActionID", out var id) && id == actionId)
                    return message;
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
            _client.Dispose();
        }
    }
}
