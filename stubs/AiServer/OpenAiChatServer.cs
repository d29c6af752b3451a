// Stand-in for an OpenAI-compatible chat-completions endpoint (OpenAI, Azure OpenAI v1) on 127.0.0.1: POST .../chat/completions
// with a JSON body is answered with one "chat.completion" whose assistant message is the text the test gives; the request
// bodies are kept for the test to read.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Elledex.AiServer
{
    public sealed class OpenAiChatServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> _answer;

        /// <summary>The JSON bodies of the chat requests received.</summary>
        public BlockingCollection<string> Requests { get; } = new BlockingCollection<string>();

        /// <param name="answer">The assistant's text for a request body.</param>
        public OpenAiChatServer(Func<string, string> answer)
        {
            _answer = answer;
            _listener.Start();
            _ = AcceptLoopAsync();
        }

        /// <summary>The base address a client's endpoint setting points at.</summary>
        public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/v1";

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0) return;
                    head.Append((char)b);
                }
                string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                int length = 0;
                foreach (var line in lines)
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                var body = new byte[length];
                for (int read = 0; read < length;)
                {
                    int n = stream.Read(body, read, length - read);
                    if (n <= 0) return;
                    read += n;
                }
                string request = Encoding.UTF8.GetString(body);
                string[] first = lines[0].Split(' ');
                string status = "200 OK", json;
                if (first[0] == "POST" && first[1].Split('?')[0].EndsWith("/chat/completions"))
                {
                    Requests.Add(request);
                    json = "{\"id\":\"chatcmpl-1\",\"object\":\"chat.completion\",\"created\":1700000000,\"model\":\"stand-in\",\"choices\":[{\"index\":0,"
                        + "\"message\":{\"role\":\"assistant\",\"content\":\"" + Escape(_answer(request)) + "\"},\"finish_reason\":\"stop\"}],"
                        + "\"usage\":{\"prompt_tokens\":1,\"completion_tokens\":1,\"total_tokens\":2}}";
                }
                else
                {
                    status = "404 Not Found";
                    json = "{\"error\":{\"message\":\"not found\",\"type\":\"invalid_request_error\"}}";
                }
                byte[] payload = Encoding.UTF8.GetBytes(json);
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + payload.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(payload, 0, payload.Length);
            }
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public void Dispose() => _listener.Stop();
    }
}
