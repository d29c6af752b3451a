// Stand-in for an AVM FRITZ!Box on 127.0.0.1: the call monitor (TCP, one "date;EVENT;id;..." line per call event to
// every connected client) and the TR-064 interface over HTTP (public /tr64desc.xml, SOAP actions of the X_VoIP service
// behind HTTP digest authentication, checked against the configured user and password).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Elledex.PhoneServers
{
    public sealed class FritzBoxServer : IDisposable
    {
        private const string Realm = "F!Box SOAP-Auth";
        private const string VoipType = "urn:dslforum-org:service:X_VoIP:1";
        private readonly TcpListener _monitor = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener _http = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> _monitorClients = new List<TcpClient>();
        private readonly string _userName, _password;
        private readonly ConcurrentDictionary<string, bool> _nonces = new ConcurrentDictionary<string, bool>();

        /// <summary>The phone the dial helper uses (X_AVM-DE_DialGetConfig).</summary>
        public string DialPhoneName { get; set; }

        /// <summary>The numbers the dial helper was asked to dial (X_AVM-DE_DialNumber).</summary>
        public BlockingCollection<string> Dialed { get; } = new BlockingCollection<string>();

        public FritzBoxServer(string userName, string password, string dialPhoneName)
        {
            _userName = userName;
            _password = password;
            DialPhoneName = dialPhoneName;
            _monitor.Start();
            _http.Start();
            _ = AcceptMonitorAsync();
            _ = AcceptHttpAsync();
        }

        public int CallMonitorPort => ((IPEndPoint)_monitor.LocalEndpoint).Port;
        public int Tr064Port => ((IPEndPoint)_http.LocalEndpoint).Port;
        public int MonitorClients { get { lock (_monitorClients) return _monitorClients.Count; } }

        // ---- call monitor ----

        /// <summary>Incoming call: caller rings the own number.</summary>
        public void Ring(int id, string caller, string ownNumber) => Line("RING", id, caller, ownNumber, "SIP0", "");
        /// <summary>Outgoing call from an extension.</summary>
        public void Call(int id, string extension, string ownNumber, string target) => Line("CALL", id, extension, ownNumber, target, "SIP0", "");
        /// <summary>The call is picked up at the extension.</summary>
        public void Connect(int id, string extension, string number) => Line("CONNECT", id, extension, number, "");
        /// <summary>The call ends after the given seconds.</summary>
        public void Disconnect(int id, int seconds) => Line("DISCONNECT", id, seconds.ToString(CultureInfo.InvariantCulture), "");

        /// <summary>Closes all call monitor connections (the box restarts its monitor), and stops taking new ones.</summary>
        public void StopCallMonitor()
        {
            _monitor.Stop();
            lock (_monitorClients) { foreach (var c in _monitorClients) c.Close(); _monitorClients.Clear(); }
        }

        private void Line(string kind, int id, params string[] fields)
        {
            var line = DateTime.Now.ToString("dd.MM.yy HH:mm:ss", CultureInfo.InvariantCulture) + ";" + kind + ";" + id.ToString(CultureInfo.InvariantCulture) + ";" + string.Join(";", fields) + "\r\n";
            var bytes = Encoding.UTF8.GetBytes(line);
            lock (_monitorClients)
                foreach (var c in _monitorClients.ToArray())
                {
                    try { c.GetStream().Write(bytes, 0, bytes.Length); }
                    catch (Exception) { _monitorClients.Remove(c); }
                }
        }

        private async Task AcceptMonitorAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _monitor.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }
                lock (_monitorClients) _monitorClients.Add(client);
            }
        }

        // ---- TR-064 over HTTP (one request per connection) ----

        private async Task AcceptHttpAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _http.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = ReadHead(stream);
                    if (head == null) return;
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var requestLine = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var l in lines.Skip(1))
                    {
                        var colon = l.IndexOf(':');
                        if (colon > 0) headers[l.Substring(0, colon).Trim()] = l.Substring(colon + 1).Trim();
                    }
                    var body = string.Empty;
                    if (headers.TryGetValue("Content-Length", out var lengthText) && int.TryParse(lengthText, out var length) && length > 0)
                    {
                        var buffer = new byte[length];
                        int read = 0;
                        while (read < length) { int n = stream.Read(buffer, read, length - read); if (n == 0) break; read += n; }
                        body = Encoding.UTF8.GetString(buffer, 0, read);
                    }
                    var (status, extraHeaders, content) = Handle(requestLine[0], requestLine[1], headers, body);
                    var bytes = Encoding.UTF8.GetBytes(content);
                    var response = new StringBuilder();
                    response.Append("HTTP/1.1 ").Append(status).Append("\r\n");
                    foreach (var h in extraHeaders) response.Append(h).Append("\r\n");
                    response.Append("Content-Type: text/xml; charset=utf-8\r\nContent-Length: ").Append(bytes.Length).Append("\r\nConnection: close\r\n\r\n");
                    var headBytes = Encoding.ASCII.GetBytes(response.ToString());
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
                catch (IOException) { }
            }
        }

        private static string ReadHead(NetworkStream stream)
        {
            var sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0) return null;
                sb.Append((char)b);
            }
            return sb.ToString(0, sb.Length - 4);
        }

        private (string Status, string[] Headers, string Body) Handle(string method, string path, Dictionary<string, string> headers, string body)
        {
            if (method == "GET" && path == "/tr64desc.xml")
                return ("200 OK", new string[0], Description());
            // Every request other than the X_VoIP control POST gets a 404. That includes the
            // DeviceInfo control URL listed in the description, which a real box answers.
            if (method != "POST" || path != "/upnp/control/x_voip")
                return ("404 Not Found", new string[0], "<html><body>404 Not Found</body></html>");
            if (!Authorized(method, headers))
            {
                var nonce = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
                _nonces[nonce] = true;
                return ("401 Unauthorized", new[] { $"WWW-Authenticate: Digest realm=\"{Realm}\", nonce=\"{nonce}\", algorithm=MD5, qop=\"auth\"" },
                    "<HTML><HEAD><TITLE>HTTP/1.1 401 Unauthorized</TITLE></HEAD><BODY><H1>401 Unauthorized</H1></BODY></HTML>");
            }
            headers.TryGetValue("SOAPAction", out var soapAction);
            var action = (soapAction ?? string.Empty).Trim('"');
            if (!action.StartsWith(VoipType + "#", StringComparison.Ordinal))
                return Fault("401", "Invalid Action");
            action = action.Substring(VoipType.Length + 1);
            XNamespace u = VoipType;
            XElement request;
            try { request = XDocument.Parse(body).Descendants(u + action).Single(); }
            catch (Exception) { return Fault("402", "Invalid Args"); }
            switch (action)
            {
                case "X_AVM-DE_DialGetConfig":
                    return ("200 OK", new string[0], Envelope(new XElement(u + (action + "Response"), new XElement("NewX_AVM-DE_PhoneName", DialPhoneName))));
                case "X_AVM-DE_DialNumber":
                    var number = request.Element("NewX_AVM-DE_PhoneNumber")?.Value;
                    if (string.IsNullOrEmpty(number)) return Fault("402", "Invalid Args");
                    // The stub only records the number, so no phone rings and no call monitor
                    // lines follow. The box instead rings the dial helper's phone and then calls
                    // the number.
                    Dialed.Add(number);
                    return ("200 OK", new string[0], Envelope(new XElement(u + (action + "Response"))));
                case "X_AVM-DE_DialHangup":
                    // This action does nothing here, while the box ends the call that the dial
                    // helper started.
                    return ("200 OK", new string[0], Envelope(new XElement(u + (action + "Response"))));
                default:
                    return Fault("401", "Invalid Action");
            }
        }

        private bool Authorized(string method, Dictionary<string, string> headers)
        {
            if (!headers.TryGetValue("Authorization", out var auth) || !auth.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
            var p = Regex.Matches(auth.Substring(7), "(\\w+)=(\"([^\"]*)\"|[^,\\s]*)").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value);
            string Get(string k) => p.TryGetValue(k, out var v) ? v : string.Empty;
            if (Get("username") != _userName || Get("realm") != Realm || !_nonces.ContainsKey(Get("nonce"))) return false;
            var ha1 = Md5($"{_userName}:{Realm}:{_password}");
            var ha2 = Md5($"{method}:{Get("uri")}");
            var expected = Get("qop").Length > 0
                ? Md5($"{ha1}:{Get("nonce")}:{Get("nc")}:{Get("cnonce")}:{Get("qop")}:{ha2}")
                : Md5($"{ha1}:{Get("nonce")}:{ha2}");
            return string.Equals(expected, Get("response"), StringComparison.OrdinalIgnoreCase);
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static string Envelope(XElement content)
        {
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
            return new XDocument(new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s),
                new XAttribute(s + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"), new XElement(s + "Body", content))).ToString(SaveOptions.DisableFormatting);
        }

        private static (string, string[], string) Fault(string code, string description)
        {
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace upnp = "urn:dslforum-org:control-1-0";
            var fault = new XElement(s + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", "UPnPError"),
                new XElement("detail", new XElement(upnp + "UPnPError", new XElement(upnp + "errorCode", code), new XElement(upnp + "errorDescription", description))));
            return ("500 Internal Server Error", new string[0], Envelope(fault));
        }

        private string Description()
        {
            XNamespace d = "urn:dslforum-org:device-1-0";
            // Only two services are listed here, while a real box's tr64desc.xml describes many
            // more devices and services.
            return new XDocument(new XElement(d + "root",
                new XElement(d + "specVersion", new XElement(d + "major", "1"), new XElement(d + "minor", "0")),
                new XElement(d + "device",
                    new XElement(d + "deviceType", "urn:dslforum-org:device:InternetGatewayDevice:1"),
                    new XElement(d + "friendlyName", "FRITZ!Box"),
                    new XElement(d + "serviceList",
                        Service(d, "urn:dslforum-org:service:DeviceInfo:1", "urn:DeviceInfo-com:serviceId:DeviceInfo1", "/upnp/control/deviceinfo"),
                        Service(d, VoipType, "urn:X_VoIP-com:serviceId:X_VoIP1", "/upnp/control/x_voip"))))).ToString();
        }

        private static XElement Service(XNamespace d, string type, string id, string control)
            => new XElement(d + "service", new XElement(d + "serviceType", type), new XElement(d + "serviceId", id), new XElement(d + "controlURL", control));

        public void Dispose()
        {
            StopCallMonitor();
            _http.Stop();
            Dialed.Dispose();
        }
    }
}
