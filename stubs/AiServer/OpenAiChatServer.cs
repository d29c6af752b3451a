// Stand-in for an OpenAI-compatible chat-completions endpoint (OpenAI, Azure OpenAI v1) on 127.0.0.1: POST .../chat/completions
// with a JSON body is answered with one "chat.completion" whose assistant message is the text the test gives; the request
// bodies are kept for the test to read. The HTTP side is the phone servers' MiniHttpServer (plain HTTP).
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using Elledex.PhoneServers;

namespace Elledex.AiServer
{
    public sealed class OpenAiChatServer : IDisposable
    {
        private readonly MiniHttpServer _http;
        private readonly Func<string, string> _answer;

        /// <summary>The JSON bodies of the chat requests received.</summary>
        public BlockingCollection<string> Requests { get; } = new BlockingCollection<string>();

        /// <param name="answer">The assistant's text for a request body.</param>
        public OpenAiChatServer(Func<string, string> answer)
        {
            _answer = answer;
            _http = new MiniHttpServer(false, r => Task.FromResult(Handle(r)));
        }

        /// <summary>The base address a client's endpoint setting points at.</summary>
        public string Url => "http://127.0.0.1:" + _http.Port + "/v1";

        private HttpResponse Handle(HttpRequest r)
        {
            if (r.Method != "POST" || !r.Path.EndsWith("/chat/completions"))
                return new HttpResponse(404, "{\"error\":{\"message\":\"not found\",\"type\":\"invalid_request_error\"}}", "application/json");
            Requests.Add(r.Body);
            return new HttpResponse(200, "{\"id\":\"chatcmpl-1\",\"object\":\"chat.completion\",\"created\":1700000000,\"model\":\"stand-in\",\"choices\":[{\"index\":0,"
                + "\"message\":{\"role\":\"assistant\",\"content\":\"" + Escape(_answer(r.Body)) + "\"},\"finish_reason\":\"stop\"}],"
                + "\"usage\":{\"prompt_tokens\":1,\"completion_tokens\":1,\"total_tokens\":2}}", "application/json");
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

        public void Dispose() => _http.Dispose();
    }
}
