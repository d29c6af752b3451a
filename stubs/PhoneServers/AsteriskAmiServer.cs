// Stand-in for an Asterisk PBX's Manager Interface (AMI) on 127.0.0.1: the banner line, "Key: Value" messages ended by
// an empty line, Login (checked against the configured user and secret), Logoff, Originate, Hangup, and the call
// events Newchannel/Newstate/Hangup sent to every session that logged in with events on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.PhoneServers
{
    public sealed class AsteriskAmiServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string _userName, _secret;
        private readonly List<Session> _sessions = new List<Session>();
        private int _channelCounter;

        /// <summary>The Originate actions received, as their fields.</summary>
        public BlockingCollection<IReadOnlyDictionary<string, string>> Originates { get; } = new BlockingCollection<IReadOnlyDictionary<string, string>>();

        public AsteriskAmiServer(string userName, string secret)
        {
            _userName = userName;
            _secret = secret;
            _listener.Start();
            _ = AcceptLoopAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>Number of accepted logins so far.</summary>
        public int Logins => Volatile.Read(ref _logins);
        private int _logins;

        /// <summary>Number of sessions logged in with events on.</summary>
        public int EventSessions { get { lock (_sessions) return _sessions.Count(s => s.LoggedIn && s.Events); } }

        /// <summary>An outside caller rings the extension: a new channel of the extension's phone, then its ringing state.
        /// Returns the channel's unique id.</summary>
        public string Ring(string extension, string callerNumber)
        {
            var uniqueId = "1700000000." + Interlocked.Increment(ref _channelCounter);
            var channel = NewChannelName(extension);
            lock (_channels) _channels[uniqueId] = channel;
            SendEvent(("Event", "Newchannel"), ("Channel", channel), ("ChannelState", "0"), ("ChannelStateDesc", "Down"),
                ("CallerIDNum", callerNumber), ("Exten", "s"), ("Uniqueid", uniqueId));
            SendEvent(("Event", "Newstate"), ("Channel", channel), ("ChannelState", "5"), ("ChannelStateDesc", "Ringing"),
                ("CallerIDNum", extension), ("ConnectedLineNum", callerNumber), ("Uniqueid", uniqueId));
            return uniqueId;
        }

        /// <summary>The phone picks up: the channel is up.</summary>
        public void Answer(string uniqueId)
        {
            string channel;
            lock (_channels) channel = _channels[uniqueId];
            SendEvent(("Event", "Newstate"), ("Channel", channel), ("ChannelState", "6"), ("ChannelStateDesc", "Up"), ("Uniqueid", uniqueId));
        }

        /// <summary>The call ends: the channel hangs up.</summary>
        public void HangUp(string uniqueId)
        {
            string channel;
            lock (_channels) { if (!_channels.TryGetValue(uniqueId, out channel)) return; _channels.Remove(uniqueId); }
            SendEvent(("Event", "Hangup"), ("Channel", channel), ("Uniqueid", uniqueId), ("Cause", "16"));
        }

        private readonly Dictionary<string, string> _channels = new Dictionary<string, string>();

        private string NewChannelName(string endpoint)
            => endpoint + "-" + Interlocked.Increment(ref _channelCounter).ToString("x8");

        /// <summary>
        /// Events here carry no Privilege field, which Asterisk adds to every event. They also go
        /// to every session that has events on, whatever event classes that session asked for.
        /// </summary>
        private void SendEvent(params (string Key, string Value)[] fields)
        {
            Session[] targets;
            lock (_sessions) targets = _sessions.Where(s => s.LoggedIn && s.Events).ToArray();
            foreach (var s in targets) s.Send(fields);
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }
                var session = new Session(client);
                lock (_sessions) _sessions.Add(session);
                _ = Task.Run(() => RunAsync(session));
            }
        }

        private async Task RunAsync(Session session)
        {
            try
            {
                session.WriteLine("Asterisk Call Manager/5.0.1");
                while (true)
                {
                    var message = await session.ReadMessageAsync().ConfigureAwait(false);
                    if (message == null) break;
                    if (!Handle(session, message)) break;
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (_sessions) _sessions.Remove(session);
                session.Close();
            }
        }

        /// <summary>Answers one action; false closes the session.</summary>
        private bool Handle(Session session, Dictionary<string, string> m)
        {
            m.TryGetValue("ActionID", out var actionId);
            m.TryGetValue("Action", out var action);
            void Respond(string response, string message, params (string, string)[] more)
            {
                var fields = new List<(string, string)> { ("Response", response) };
                if (actionId != null) fields.Add(("ActionID", actionId));
                fields.Add(("Message", message));
                fields.AddRange(more);
                session.Send(fields.ToArray());
            }
            switch ((action ?? string.Empty).ToLowerInvariant())
            {
                case "login":
                    m.TryGetValue("Username", out var user);
                    m.TryGetValue("Secret", out var secret);
                    if (user != _userName || secret != _secret)
                    {
                        Respond("Error", "Authentication failed");
                        return false;
                    }
                    m.TryGetValue("Events", out var events);
                    // Any Events value other than off turns on all events. Asterisk also accepts
                    // an event class list such as "system", and with that list it would send no
                    // call events.
                    session.Events = !string.Equals(events, "off", StringComparison.OrdinalIgnoreCase);
                    session.LoggedIn = true;
                    Interlocked.Increment(ref _logins);
                    Respond("Success", "Authentication accepted");
                    return true;
                case "logoff":
                    Respond("Goodbye", "Thanks for all the fish.");
                    return false;
            }
            if (!session.LoggedIn)
            {
                // Before login, Asterisk answers an action with "Permission denied". This stub
                // sends this text instead, and sends it too when the Action field is missing.
                Respond("Error", "Missing action in request");
                return true;
            }
            switch (action.ToLowerInvariant())
            {
                case "originate":
                    // This stub requires Exten, while Asterisk also accepts an Application in its
                    // place.
                    if (!m.TryGetValue("Channel", out var channel) || !m.TryGetValue("Exten", out var exten) || exten.Length == 0)
                    {
                        Respond("Error", "Channel not specified");
                        return true;
                    }
                    Originates.Add(m);
                    Respond("Success", "Originate successfully queued");
                    // The own phone's channel comes up with the id the client gave (ChannelId) and rings first.
                    var uniqueId = m.TryGetValue("ChannelId", out var id) ? id : "1700000000." + Interlocked.Increment(ref _channelCounter);
                    var name = NewChannelName(channel);
                    lock (_channels) _channels[uniqueId] = name;
                    // Only this Newchannel event follows, with no ringing state and no
                    // OriginateResponse event. Asterisk reports the outcome of an asynchronous
                    // Originate in an OriginateResponse event.
                    SendEvent(("Event", "Newchannel"), ("Channel", name), ("ChannelState", "0"), ("Exten", exten), ("Uniqueid", uniqueId));
                    return true;
                case "hangup":
                    m.TryGetValue("Channel", out var hangupChannel);
                    string hangupId;
                    // A channel also matches when it starts with the given name plus a dash, so
                    // the endpoint name alone finds its channel. Asterisk's Hangup matches the
                    // full channel name.
                    lock (_channels) hangupId = _channels.FirstOrDefault(c => c.Value == hangupChannel || c.Value.StartsWith(hangupChannel + "-")).Key;
                    if (hangupId == null)
                    {
                        Respond("Error", "No such channel");
                        return true;
                    }
                    Respond("Success", "Channel Hungup");
                    HangUp(hangupId);
                    return true;
                default:
                    Respond("Error", "Invalid/unknown command");
                    return true;
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            Session[] all;
            lock (_sessions) all = _sessions.ToArray();
            foreach (var s in all) s.Close();
            Originates.Dispose();
        }

        private sealed class Session
        {
            private readonly TcpClient _client;
            private readonly StreamReader _reader;
            private readonly Stream _stream;
            private readonly object _writeGate = new object();
            internal volatile bool LoggedIn, Events;

            internal Session(TcpClient client)
            {
                _client = client;
                _stream = client.GetStream();
                _reader = new StreamReader(_stream, new UTF8Encoding(false));
            }

            internal void WriteLine(string line)
            {
                var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                lock (_writeGate) _stream.Write(bytes, 0, bytes.Length);
            }

            internal void Send(params (string Key, string Value)[] fields)
            {
                var sb = new StringBuilder();
                foreach (var (key, value) in fields) sb.Append(key).Append(": ").Append(value).Append("\r\n");
                sb.Append("\r\n");
                var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                try { lock (_writeGate) _stream.Write(bytes, 0, bytes.Length); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }

            internal async Task<Dictionary<string, string>> ReadMessageAsync()
            {
                var message = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (true)
                {
                    var line = await _reader.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) return null;
                    if (line.Length == 0)
                    {
                        if (message.Count > 0) return message;
                        continue;
                    }
                    var colon = line.IndexOf(':');
                    if (colon > 0) message[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            internal void Close() => _client.Close();
        }
    }
}
