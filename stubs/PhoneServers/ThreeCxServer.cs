// Stand-in for a 3CX PBX's Call Control API (HTTPS): POST /connect/token (client credentials) gives a bearer token;
// GET /callcontrol/{dn}/participants lists the extension's call participants; POST /callcontrol/{dn}/makecall starts a call.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.PhoneServers
{
    public sealed class ThreeCxServer : IDisposable
    {
        private readonly MiniHttpServer _http;
        private readonly string _clientId, _clientSecret, _extension;
        private readonly string _token = Guid.NewGuid().ToString("N");
        private readonly ConcurrentDictionary<int, (int CallId, string Status, string Party)> _participants = new ConcurrentDictionary<int, (int, string, string)>();
        private int _nextId;

        /// <summary>makecall: (extension, destination).</summary>
        public BlockingCollection<(string Extension, string Destination)> MakeCalls { get; } = new BlockingCollection<(string, string)>();

        public ThreeCxServer(string clientId, string clientSecret, string extension)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _extension = extension;
            _http = new MiniHttpServer(true, r => Task.FromResult(Handle(r)));
        }

        public int Port => _http.Port;

        /// <summary>An external caller rings the extension; returns the participant id.</summary>
        public int Ring(string caller)
        {
            var id = Interlocked.Increment(ref _nextId);
            _participants[id] = (1000 + id, "Ringing", caller);
            return id;
        }

        public void Answer(int id) => _participants[id] = (_participants[id].CallId, "Connected", _participants[id].Party);
        public void HangUp(int id) => _participants.TryRemove(id, out _);

        private HttpResponse Handle(HttpRequest r)
        {
            if (r.Method == "POST" && r.Path == "/connect/token")
            {
                var form = r.Body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
                if (form["grant_type"] != "client_credentials" || form["client_id"] != _clientId || form["client_secret"] != _clientSecret)
                    return new HttpResponse(401, "{\"error\":\"invalid_client\"}", "application/json");
                return Json(200, "{\"access_token\":\"" + _token + "\",\"token_type\":\"Bearer\",\"expires_in\":3600}");
            }
            if (!r.Headers.TryGetValue("Authorization", out var auth) || auth != "Bearer " + _token) return new HttpResponse(401, "");
            var prefix = "/callcontrol/" + _extension + "/";
            if (!r.Path.StartsWith(prefix, StringComparison.Ordinal)) return new HttpResponse(403, "");
            switch (r.Method + " " + r.Path.Substring(prefix.Length))
            {
                case "GET participants":
                    return Json(200, "[" + string.Join(",", _participants.OrderBy(p => p.Key).Select(p =>
                        $"{{\"id\":{p.Key},\"callid\":{p.Value.CallId},\"dn\":\"{_extension}\",\"status\":\"{p.Value.Status}\",\"party_caller_id\":\"{p.Value.Party}\"}}")) + "]");
                case "POST makecall":
                    MakeCalls.Add((_extension, Regex.Match(r.Body, "\"destination\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value));
                    return Json(202, "{\"result\":{\"id\":" + Interlocked.Increment(ref _nextId) + ",\"status\":\"Dialing\"}}");
                default:
                    return new HttpResponse(404, "");
            }
        }

        private static HttpResponse Json(int status, string json) => new HttpResponse(status, json, "application/json");

        public void Dispose()
        {
            _http.Dispose();
            MakeCalls.Dispose();
        }
    }
}
