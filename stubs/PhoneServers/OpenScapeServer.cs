// Stand-in for a Siemens HiPath/OpenScape HTTP CTI gateway (gadget API, HTTPS GET /cgi-bin/gadgetapi?cmd=...): Login
// with user and password gives a session id; MonitorStart/SetFilter/MakeCall/ClearConnection/Logout answer ok;
// /GetEvents waits for the next device event; GetDeviceState returns the device's call list or idle.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Elledex.PhoneServers
{
    /// <summary>
    /// Answers gadget-API commands over a TLS MiniHttpServer. Login checks the fixed user and
    /// password, starts a new session and clears Monitored, and later commands need that session's
    /// gsSession id. Ring, Answer and HangUp replace one device state shared by every device, and
    /// each releases one waiting GetEvents poll.
    /// </summary>
    public sealed class OpenScapeServer : IDisposable
    {
        private readonly MiniHttpServer _http;
        private readonly string _user, _password;
        private readonly SemaphoreSlim _events = new SemaphoreSlim(0);
        private volatile string _session = string.Empty;
        private volatile string _deviceState = "<response><phstate>idle</phstate><calllist></calllist></response>";

        /// <summary>MakeCall: (calling device, called number).</summary>
        public BlockingCollection<(string Device, string Number)> Calls { get; } = new BlockingCollection<(string, string)>();

        /// <summary>Devices whose monitor was started in the current session.</summary>
        public ConcurrentDictionary<string, bool> Monitored { get; } = new ConcurrentDictionary<string, bool>();

        public OpenScapeServer(string user, string password)
        {
            _user = user;
            _password = password;
            _http = new MiniHttpServer(true, HandleAsync);
        }

        public int Port => _http.Port;

        /// <summary>The device rings: an incoming call from the number.</summary>
        public void Ring(string caller, string device) => Event("<call><Calling>" + caller + "</Calling><Called>" + device + "</Called><State>ringing</State></call>");
        public void Answer(string caller, string device) => Event("<call><Calling>" + caller + "</Calling><Called>" + device + "</Called><State>established</State></call>");
        public void HangUp() => SetState("<response><phstate>idle</phstate><calllist></calllist></response>");

        private void Event(string call) => SetState("<response><phstate>busy</phstate><calllist>" + call + "</calllist></response>");
        private void SetState(string state)
        {
            _deviceState = state;
            _events.Release();
        }

        private async Task<HttpResponse> HandleAsync(HttpRequest r)
        {
            const string ok = "<response><result>ok</result></response>";
            if (r.Path == "/cgi-bin/gadgetapi/GetEvents")
            {
                if (!LoggedIn(r)) return new HttpResponse(200, "<error>not_logged_in</error>");
                // Long poll: the next device event, or an empty answer after a while.
                return new HttpResponse(200, await _events.WaitAsync(2000).ConfigureAwait(false) ? "<events><event>DEVSTATE</event></events>" : "");
            }
            if (r.Path != "/cgi-bin/gadgetapi" || !r.Query.TryGetValue("cmd", out var cmd)) return new HttpResponse(404, "");
            if (cmd == "Login")
            {
                if (r.Query["gsUser"] != _user || r.Query["gsPass"] != _password) return new HttpResponse(200, "<response><ERROR>login_failed</ERROR></response>");
                _session = Guid.NewGuid().ToString("N");
                Monitored.Clear();
                return new HttpResponse(200, "<response><ID>" + _session + "</ID></response>");
            }
            if (!LoggedIn(r)) return new HttpResponse(200, "<error>not_logged_in</error>");
            switch (cmd)
            {
                case "MonitorStart":
                    Monitored[r.Query["deviceObject"]] = true;
                    return new HttpResponse(200, ok);
                case "GetDeviceState":
                    return new HttpResponse(200, _deviceState);
                case "MakeCall":
                    Calls.Add((r.Query["callingDevice"], r.Query["calledDirectoryNumber"]));
                    return new HttpResponse(200, ok);
                case "Logout":
                    _session = string.Empty;
                    return new HttpResponse(200, ok);
                case "SetFilter":
                case "MonitorStop":
                case "AnswerCall":
                case "ClearConnection":
                    return new HttpResponse(200, ok);
                default:
                    return new HttpResponse(200, "<error>unknown_command</error>");
            }
        }

        private bool LoggedIn(HttpRequest r) => _session.Length > 0 && r.Query.TryGetValue("gsSession", out var s) && s == _session;

        public void Dispose()
        {
            _http.Dispose();
            Calls.Dispose();
        }
    }
}
