// Stand-in for a STARFACE PBX's UCI over XML-RPC (HTTPS POST /xml-rpc): login checked against the user and the
// SHA-512 auth in the query, logout/keepAlive, call ids and per-call states for polling, placeCallWithPhone, hangupCall.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elledex.PhoneServers
{
    public sealed class StarfaceServer : IDisposable
    {
        private readonly MiniHttpServer _http;
        private readonly string _user, _auth;
        private readonly ConcurrentDictionary<string, (string State, bool Caller, string CallerNumber, string CalledNumber)> _calls = new ConcurrentDictionary<string, (string, bool, string, string)>();
        private int _nextId, _logins;

        /// <summary>placeCallWithPhone: (number, phone id).</summary>
        public BlockingCollection<(string Number, string PhoneId)> Placed { get; } = new BlockingCollection<(string, string)>();

        public int Logins => Volatile.Read(ref _logins);

        public StarfaceServer(string user, string password)
        {
            _user = user;
            _auth = user + ":" + Sha512(user + "*" + Sha512(password));
            _http = new MiniHttpServer(true, r => Task.FromResult(Handle(r)));
        }

        public int Port => _http.Port;

        /// <summary>An incoming call rings at the user's phone; returns its call id.</summary>
        public string Ring(string callerNumber, string calledNumber)
        {
            var id = "call-" + Interlocked.Increment(ref _nextId);
            _calls[id] = ("RINGING", false, callerNumber, calledNumber);
            return id;
        }

        public void Answer(string id) => _calls[id] = (("CONNECTED", _calls[id].Caller, _calls[id].CallerNumber, _calls[id].CalledNumber));
        public void HangUp(string id) => _calls.TryRemove(id, out _);

        private HttpResponse Handle(HttpRequest r)
        {
            if (r.Method != "POST" || r.Path != "/xml-rpc") return new HttpResponse(404, "");
            var call = XDocument.Parse(r.Body).Root;
            var method = call.Element("methodName").Value;
            var args = call.Elements("params").Elements("param").Select(p => p.Element("value").Value).ToList();
            var authorized = r.Query.TryGetValue("de.vertico.starface.user", out var u) && u == _user && r.Query.TryGetValue("de.vertico.starface.auth", out var a) && a == _auth;
            switch (method)
            {
                case "ucp.v30.requests.connection.login":
                    if (authorized) Interlocked.Increment(ref _logins);
                    return Result(Bool(authorized));
                case "ucp.v30.requests.connection.logout":
                case "ucp.v30.requests.connection.keepAlive":
                    return Result(Bool(authorized));
            }
            if (!authorized) return Fault(1, "not logged in");
            switch (method)
            {
                case "ucp.v30.requests.call.getCallIds":
                    return Result(new XElement("array", new XElement("data", _calls.Keys.OrderBy(k => k).Select(k => new XElement("value", new XElement("string", k))))));
                case "ucp.v30.requests.call.getCallState":
                    if (!_calls.TryGetValue(args[0], out var c)) return Fault(2, "unknown call");
                    return Result(new XElement("struct", Member("state", new XElement("string", c.State)), Member("caller", Bool(c.Caller)),
                        Member("callerNumber", new XElement("string", c.CallerNumber)), Member("calledNumber", new XElement("string", c.CalledNumber))));
                case "ucp.v30.requests.call.placeCallWithPhone":
                    Placed.Add((args[0], args[1]));
                    var id = "call-" + Interlocked.Increment(ref _nextId);
                    _calls[id] = ("OUTGOING", true, "", args[0]);
                    return Result(new XElement("string", id));
                case "ucp.v30.requests.call.hangupCall":
                    return Result(Bool(_calls.TryRemove(args[0], out _)));
                default:
                    return Fault(3, "unknown method");
            }
        }

        private static XElement Bool(bool value) => new XElement("boolean", value ? "1" : "0");
        private static XElement Member(string name, XElement value) => new XElement("member", new XElement("name", name), new XElement("value", value));
        private static HttpResponse Result(XElement value) => new HttpResponse(200, new XElement("methodResponse", new XElement("params", new XElement("param", new XElement("value", value)))).ToString(SaveOptions.DisableFormatting));
        private static HttpResponse Fault(int code, string text) => new HttpResponse(200, new XElement("methodResponse", new XElement("fault", new XElement("value",
            new XElement("struct", Member("faultCode", new XElement("int", code)), Member("faultString", new XElement("string", text)))))).ToString(SaveOptions.DisableFormatting));

        private static string Sha512(string text)
        {
            using (var sha = SHA512.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        public void Dispose()
        {
            _http.Dispose();
            Placed.Dispose();
        }
    }
}
