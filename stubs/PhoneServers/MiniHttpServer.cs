// Stand-in for the HTTP(S) front of the telephony servers (Starface, OpenScape, 3CX) and of the AI chat endpoint (AiServer): a small HTTP/1.1 server on
// 127.0.0.1, one request per connection, optionally over TLS with a fixed self-signed test certificate (CN "Elledex
// PhoneServers stand-in", SAN localhost and 127.0.0.1; its key is a test key and guards nothing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Elledex.PhoneServers
{
    /// <summary>
    /// Reads one HTTP/1.1 request per connection into HttpRequest, passes it to the handler and
    /// writes back the handler's HttpResponse with Content-Length and Connection: close.
    /// MiniHttpServer accepts connections in a background loop that ends once Dispose stops the
    /// listener. OpenScapeServer uses it by supplying its own HandleAsync as the handler.
    /// </summary>
    public sealed class HttpRequest
    {
        public string Method { get; internal set; }
        /// <summary>Path without the query.</summary>
        public string Path { get; internal set; }
        /// <summary>Query parameters, unescaped.</summary>
        public Dictionary<string, string> Query { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body { get; internal set; }
    }

    public sealed class HttpResponse
    {
        public int Status = 200;
        public string ContentType = "text/xml; charset=utf-8";
        public string Body = string.Empty;
        public HttpResponse(int status, string body, string contentType = null) { Status = status; Body = body ?? string.Empty; if (contentType != null) ContentType = contentType; }
    }

    public sealed class MiniHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port, which callers read back
        /// through Port, whereas a real telephony server listens on its configured address and
        /// port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<HttpRequest, Task<HttpResponse>> _handle;
        private readonly X509Certificate2 _certificate;

        public MiniHttpServer(bool tls, Func<HttpRequest, Task<HttpResponse>> handle)
        {
            _handle = handle;
            if (tls) _certificate = new X509Certificate2(Convert.FromBase64String(Pfx), string.Empty, X509KeyStorageFlags.Exportable);
            _listener.Start();
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(_certificate, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                        stream = ssl;
                    }
                    var request = await ReadAsync(stream).ConfigureAwait(false);
                    if (request == null) return;
                    HttpResponse response;
                    try { response = await _handle(request).ConfigureAwait(false); }
                    catch (Exception ex) { response = new HttpResponse(500, ex.Message, "text/plain"); }
                    var body = Encoding.UTF8.GetBytes(response.Body);
                    // The reason phrase is the HttpStatusCode enum name, for example "NotFound" or
                    // "InternalServerError", rather than the standard "Not Found" or "Internal
                    // Server Error". A status with no enum member is written as its number.
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + response.Status.ToString(CultureInfo.InvariantCulture) + " " + ((HttpStatusCode)response.Status) + "\r\n"
                        + "Content-Type: " + response.ContentType + "\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
                    await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                    await stream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception) { /* the client went away */ }
            }
        }

        private static async Task<HttpRequest> ReadAsync(Stream stream)
        {
            var buffer = new List<byte>();
            var one = new byte[1];
            while (buffer.Count < 4 || buffer[buffer.Count - 4] != '\r' || buffer[buffer.Count - 3] != '\n' || buffer[buffer.Count - 2] != '\r' || buffer[buffer.Count - 1] != '\n')
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) return null;
                buffer.Add(one[0]);
            }
            var lines = Encoding.ASCII.GetString(buffer.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var first = lines[0].Split(' ');
            var request = new HttpRequest { Method = first[0] };
            var target = first[1];
            var q = target.IndexOf('?');
            request.Path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            if (q >= 0)
                foreach (var pair in target.Substring(q + 1).Split('&'))
                {
                    var eq = pair.IndexOf('=');
                    if (eq > 0) request.Query[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0) request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            // A body is framed only by Content-Length. A request sent with Transfer-Encoding:
            // chunked, which HTTP/1.1 servers must accept, is read as having an empty body.
            var length = request.Headers.TryGetValue("Content-Length", out var l) ? int.Parse(l, CultureInfo.InvariantCulture) : 0;
            var body = new byte[length];
            for (var read = 0; read < length;)
            {
                var n = await stream.ReadAsync(body, read, length - read).ConfigureAwait(false);
                if (n == 0) return null;
                read += n;
            }
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        public void Dispose() => _listener.Stop();

        /// <summary>
        /// Lets clients that check the server certificate (no callback of their own) trust the stand-in, as an
        /// administrator trusts a PBX's certificate: under Mono the certificate goes into the user's trusted roots
        /// (~/.config/.mono/new-certs/Trust, named by its OpenSSL subject hash); it is removed again on Dispose.
        /// Mono checks the host name but not IP addresses against the certificate: such clients connect to "localhost".
        /// </summary>
        public static IDisposable TrustCertificate()
        {
            if (Type.GetType("Mono.Runtime") == null) return new Removal(null);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            var file = Path.Combine(folder, SubjectHash + ".0");
            if (File.Exists(file)) return new Removal(null);
            Directory.CreateDirectory(folder);
            var der = new X509Certificate2(Convert.FromBase64String(Pfx), string.Empty).RawData;
            File.WriteAllText(file, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n") + "\n-----END CERTIFICATE-----\n");
            return new Removal(file);
        }

        private sealed class Removal : IDisposable
        {
            private readonly string _file;
            public Removal(string file) { _file = file; }
            public void Dispose() { if (_file != null) File.Delete(_file); }
        }

        /// <summary> of the certificate below.</summary>
        private const string SubjectHash = "dedb989b";

        /// <summary>PKCS#12 (3DES, empty password) of the stand-in's certificate and key.</summary>
        private const string Pfx =
            "MIIJkQIBAzCCCVcGCSqGSIb3DQEHAaCCCUgEgglEMIIJQDCCA/cGCSqGSIb3DQEHBqCCA+gwggPkAgEAMIID3QYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMw" +
            "DgQIBAgQlor6QfsCAggAgIIDsKD+JOJje/6syTxqmIbQPuCM1/csHRlHjM8RbLg/pYq6G8NBQq0JcAIoIN0ZyMyQak7v991ZXMLPhSPPo8Xa3yNgffvCWHGl" +
            "e3NAnT3yrINx61UR9dFRV9f0VN9NvFS5IFbZpxDnx7Ay1Ww+4zVD3kGBySYKjFlRgGBawd3eszk2XmLLwT+A2VRJ2ss+4JrRXxD/hF+2vWZqTVzPdh13XFeF" +
            "q0v3x8AO8ie3Rcqk8o5xxQb5lXI2fYNLneFTTHGh/O3HdDMe/v4KteDI0KlwmXCQxfNLpjsMbsbQDoU/fmdoJsBD9Ef1gPrV2CmA6W9hlzj0aOYBDDv4ph6t" +
            "16kEoWIue26UGEqSwtw5jdSigbcz3McRIiupPsqJVa1gx0fAxY9kNTkXVOr7dfOt7XovK2h/LXmh6eZxSr6zmeukgN/nAYCYGLNw75K+Te4lnJerGx+kjDAM" +
            "waaB21vRzxLcYNsovsRsUZ/QzRKchnWCHDEsWlQI9ZX45xe7pjgdc+1PbLRttGDgH9/HyQ4QvJj0FVJR6V7dpLrqme+oxl58e6t5dvCbR7XlyFflf4spoiGX" +
            "4ejz/Dg5Kw9cjzlGVwNVZGAv7bNv3fmfx8EL8G/1AN/aZ2x2pncnwmezx4srAwEDZRzRmvoHiIFsr5MkmDr12bkjzlbf3qIwPYMLs/yLnSU85IIk7S38xZRi" +
            "Q/T4QYxlI0gmO1GnAdqimsqUmB4WjD6iNoTkMcK0gJg56IHow0FankRdQCI9EMXce0XtWLtTu0krtt50ji6RT+iC+vNpjqYWkj3cSn0lZBa+yP1FavGLrM2l" +
            "AFRoSNwtifqQ2TUjI4W5+T7NL0ZYU5t7D/6rX6lnf7ELHu3pAMACW7WrElJJEtfFy21Gnzucbw+aLZv20UZNDZJ6wsTocnALNLYd9zLni0SfcfWyRZfyIqIy" +
            "b5bjeVf6gPVC9k88bPgk7ILaJalMNNrGbLVSl0m289ZuWoGyDwHmuQTOsv4lzal69Zq7lJgwRV2J0ojFHBgTjPFn+SS5Mk8QBgEH24c2F6AKwJQsLA5Aw5tN" +
            "lKXcLkWJuwDDnO9J1Y6+S1ngTJreyNMOyQoqani0cRzSWb31+PZuYLpoBcWBSlo45YcnG7kmnXMmftDWr7Ub0GhfS6Zc1CzE4my9Jt+rjLYYTWfseNxpqmVM" +
            "zG//exPt/w/jLC8SBnDByW49YEGH18jc0zZ6V8an0xWCpvylMRNgtS/trQ/d8NmjbCtqDsw2KveObJQy1OFgMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUq" +
            "MIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECPCyEbqtWqtiAgIIAASCBMiIYMy3LxfwOVerbtYAU2FBvjXSnuFzVLyiWXWe3yl0" +
            "FLGausGDd+s6lVaMa9VYmyR5uKc6BLrrWiqhE8TL10GKvNPDDpx7xFypUYlNFEi7lcxmnA8Eu1Yjn/wv/cw4++VZSZvW3IOwfqtYs95ggKEnH0eDeu2SO53M" +
            "+rXVFzsefKHomaArxD76D/rRoz1l3tZ7gZo+aqYckbOVyCm/HcyffZdwFP6jqvm9UmhWmMZI3Mm9yUqLwy2cZsJxyVYH6DYO4ZhxTrbx+kb9SNEWvTEZ8zeJ" +
            "LOnFqmvNofLft4HWaga8VjkxdzLeLfaGZjx2X9NRZsrFDQfEOvGImJlksmfYFtjGBGDz5zXp5XMFJrYV1jxo1P35SxnEXbTNm+/IYH4mj83kTlnmOJ+s0/mY" +
            "lCQZUWa5/yXzBNVLRARaiBoqtBlyO+Tho2EPgE0aTe3dnsmMXXYlsR3qBZBF2F7BN36Swmborii4f+06Qw2vVdYEvN4gt3vdlBh75dPCpAtruXJqrv67TngQ" +
            "5Zx4TozhMq/F41m4GCbmAkXyJmi3nsSSVyrNiUnnqlLRzdnADJ8DdCa+t/P0P81P7oOqMZNfQdYYGh7BZYLe9j8lDe3QBtBc1LRUF41uEq//kIRMnJ9V/yaE" +
            "XezeHxlOV1rBBfnppC2E5xkZ9lLIKx48tHAL/d+pfnNlR3fd5kFPGgAxW4KMC4P996Kr67M9CHf/vfi+Tg+zBdQZzPQFmQN+8UTfXaTcywhSwqV2zGuWxe9R" +
            "5p8c5KbJw/x+hIoUU0oa3i3/ACeiOnnVfCBJEjrAV5+VRZPQImWZQPs0e0Ci5rO7i6xxELPz5HGLXIWeXO1tLyRA7bJ1oOcmNtFEvr9dRXieptEOWsoaPu5J" +
            "Ev8oEbzqRmLSSJKZhWULGc4YNfvv9OzzhIxKBnl6z7B3pb3lBTGFEp8i/hoXfE7spQTU8D38UDnXdVjUPPUknRFJFgcec6DQZ+DS4UZndTLnivrG6Ji8haWv" +
            "JCCpe1+OkzkHCVGGBZW1bKezmicE4bsMxnK2dy9g5cvRyrxqq8ed99fdSd/K1KbRPmELLAhaY1WpexA4P/3IKswQ1xB2CPxgXGTD+eJTqyXnyP5ZhpsVk718" +
            "ujjWa1keKWFd49wKttlM3XnhQCVKdPUiPAgu3/XJYVl8Ndw4ipSs5Rh+8ZA4sZrK1ixiQVMAfK1TWKoYsjWg79b+e07DDkOMx4fRrdidc6oXDBZvrNMzywyc" +
            "DqMAsfJSRLvCvI9W31e1AFzU1fwNQKvE6ABr/nbo/bht3cfxv2q4YHcqWbco4HCuYFMx+zU3i04cqKrMVThu/1fxRWZ12A+RNNlaWkiDsfRiZJTZeM4vq9sc" +
            "2sEIA91XBacy3wqJ9101kxSZ2+Fphq384UkTYdtBIdqXT6LyilJ+J50Nqf3TbB2CckERKqkJP6UoOkiktFEeloYXtSw5lIbS5OZU2aAYog4SyxeFxwVtt5C+" +
            "7gO3O+YGb7vYNirMTs7EaAxONEQK8SYMLOQB1CQIrcNPQQ9XvChzmDbpQpXq+ukuWjsA7W1HjRA9XJCbSnNmCHxoJHdmu/Fe0G1mlnMx+lILtZ6VA8QYcciA" +
            "5uKV8sKvt1qPeWQCE70r5Z8kRl3dbtQxJTAjBgkqhkiG9w0BCRUxFgQU1RyTC8YxCV1ZdXfhYjMyEm4qXM0wMTAhMAkGBSsOAwIaBQAEFDf1FLfQ60+utePi" +
            "on0zOeWZcsyQBAh8dNd7eiXrpwICCAA=";
    }
}
