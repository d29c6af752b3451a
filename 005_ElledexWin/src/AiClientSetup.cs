/*
 * Builds a chat client for an OpenAI-compatible or Anthropic service and registers it with the
 * DevExpress AI container, wrapped in LoggingChatClient. Every setting is read through Pick, so a
 * non-blank environment variable wins over the GlobalConfig value. Each request passing through
 * the wrapper first has the column list in its system prompt cut down to
 * AiFilterContext.VisibleColumns. The request is then logged to a temp file and limited to 60
 * seconds, and a timeout surfaces as TimeoutException. After a non-streaming success, Smart Paste
 * requests are forwarded to SmartPasteBridge.
 */
using CompuMaster.PGK.Extensions;
using DevExpress.AIIntegration;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Helpers;
using Microsoft.Extensions.AI;
using System;
using System.Collections.Generic;
using System.Linq;
using OpenAI;
using System.ClientModel;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Elledex.Win {
    /// <summary>
    /// Registriert einen Chat-Client für die DevExpress-KI-Integration;
    /// Aufrufe werden protokolliert und nach einem Zeitlimit abgebrochen.
    /// Anbieter und Modell werden zur Laufzeit gewählt:
    /// – Anbieter: "openai" (auch Azure OpenAI), "anthropic"
    /// – Modell: z. B. "gpt-4.1", "claude-haiku-4", Azure-Deployment-Name
    /// Zugang über Umgebungsvariablen, sonst über die Konfiguration:
    /// ELLEDEX_AI_MODEL, ELLEDEX_AI_PROVIDER, ELLEDEX_AI_KEY, ELLEDEX_AI_ENDPOINT
    /// </summary>
    internal static class AiClientSetup {
        /// <summary>
        /// Set only when registration throws. It is not cleared by a later success or by the
        /// no-model return.
        /// </summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// Returns false without registering when neither ELLEDEX_AI_MODEL nor config.AiModel holds
        /// a non-blank model. A null config is allowed, and then only environment variables count.
        /// </summary>
        public static bool TryRegister(GlobalConfig config) {
            string model = Pick("ELLEDEX_AI_MODEL", config?.AiModel);
            // The key is written only as a true/false flag, so its value never reaches the log
            // file.
            Log($"Start: config={(config != null ? "ja" : "nein")}, Anbieter='{Pick("ELLEDEX_AI_PROVIDER", config?.AiProvider)}', Modell='{model}', Endpunkt='{Pick("ELLEDEX_AI_ENDPOINT", config?.AiEndpoint)}', Key gesetzt={!string.IsNullOrWhiteSpace(Pick("ELLEDEX_AI_KEY", config?.AiApiKey))}");
            if(string.IsNullOrWhiteSpace(model)) {
                Log("KI aus: kein Modell eingetragen.");
                return false;
            }                    
            try {
                // CreateClient throws for an unknown provider or a malformed endpoint URI. The
                // catch below turns that into a false return plus LastError.
                AIExtensionsContainerDesktop.RegisterChatClient(AIExtensionsContainerDesktop.Default, new LoggingChatClient(CreateClient(config, model.Trim())));
                Log("Client registriert.");
                return true;
            }
            catch(Exception x) {
                LastError = x.Message;
                Log($"Fehler beim Registrieren: {x}");
                return false;
            }
        }

        /// <summary>
        /// Appends one timestamped line to Elledex-AI.log in the user's temp folder. Every
        /// exception is swallowed, so callers never fail because of logging.
        /// </summary>
        internal static void Log(string message) {
            try {
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Elledex-AI.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch {
                // Protokollieren darf die KI-Anfrage nicht abbrechen (z. B. gesperrte Datei)
            }
        }

        internal static IChatClient CreateClient(GlobalConfig config, string model) {
            // A missing provider defaults to "openai". Casing and surrounding spaces are ignored,
            // so " Anthropic " selects the Anthropic branch.
            string provider = Pick("ELLEDEX_AI_PROVIDER", config?.AiProvider)?.Trim().ToLowerInvariant() ?? "openai";
            string key = Pick("ELLEDEX_AI_KEY", config?.AiApiKey);
            string endpoint = Pick("ELLEDEX_AI_ENDPOINT", config?.AiEndpoint);

            // Without a key, the Anthropic client is built with its parameterless constructor. The
            // OpenAI client gets the literal credential "none", so it can still be constructed for
            // endpoints that do not check a key. A non-blank endpoint replaces the client's base
            // URI, and new Uri throws UriFormatException if the endpoint text is not a valid
            // absolute URI.
            return provider switch {
                "anthropic" => (string.IsNullOrWhiteSpace(key)
                    ? new Anthropic.AnthropicClient()
                    : new Anthropic.AnthropicClient { ApiKey = key.Trim() }).AsIChatClient(model),
                "openai" => new OpenAIClient(
                    new ApiKeyCredential(string.IsNullOrWhiteSpace(key) ? "none" : key.Trim()),
                    string.IsNullOrWhiteSpace(endpoint) ? new OpenAIClientOptions() : new OpenAIClientOptions { Endpoint = new Uri(endpoint.Trim()) })
                    .GetChatClient(model)
                    .AsIChatClient(),
                _ => throw new InvalidOperationException($"KI: unbekannter Anbieter '{provider}' (erlaubt: openai, anthropic).")
            };
        }

        // Smart Paste: der Client-Aufruf dieser KI-Anfrage begann mit USER_DATA.
        private static void NotifySmartPaste(IEnumerable<ChatMessage> messages) {
            // Materialized once because the messages are searched twice below.
            List<ChatMessage> list = messages.ToList();
            // Acts only on requests whose system prompt contains "FIELD ". For those, the first
            // user message starting with "USER_DATA:" is passed on without its prefix and trimmed,
            // so "USER_DATA:  Anna Muster " yields "Anna Muster".
            if(!list.Any(m => m.Role == ChatRole.System && m.Text.Contains("FIELD "))) {
                return;
            }
            ChatMessage userData = list.FirstOrDefault(m => m.Role == ChatRole.User && m.Text.StartsWith("USER_DATA:"));
            if(userData != null) {
                SmartPasteBridge.RaiseResponded(userData.Text.Substring("USER_DATA:".Length).Trim());
            }
        }

        // Inhalt einer KI-Anfrage/Antwort protokollieren
        private static void LogContent(string label, IEnumerable<ChatMessage> messages) {
            // TraceLevel values rise from Off to Verbose, so message text is logged only at Info
            // or Verbose.
            if(Elledex.Module.ElledexTracing.TraceLevel < System.Diagnostics.TraceLevel.Info) {
                return;
            }
            foreach(ChatMessage message in messages) {
                Log($"{label} [{message.Role}]: {message.Text}");
            }
        }

        // Der Client sendet die gesamte Spaltenliste, auch für Unterebenen.
        // Abhilfe: alle Spalten streichen, die nicht in der Liste der sichtbaren Spalten stehen, und Unterebenen weglassen.
        internal static List<ChatMessage> ReduceFilterColumns(IEnumerable<ChatMessage> messages) {
            // Always returns a new list, and it holds the original messages unchanged when no
            // visible-column set exists.
            List<ChatMessage> list = messages.ToList();
            ISet<string> visible = AiFilterContext.VisibleColumns;
            if(visible == null || visible.Count == 0) {
                return list;
            }
            for(int i = 0; i < list.Count; i++) {
                ChatMessage message = list[i];
                // Only system messages made of exactly one TextContent are rewritten. The
                // replacement message carries plain text only, so other content items would be
                // lost.
                if(message.Role != ChatRole.System || message.Contents.Count != 1 || message.Contents[0] is not TextContent) {
                    continue;
                }
                string text = message.Text;
                int columnsStart = text.IndexOf("The following columns are available:", StringComparison.Ordinal);
                // The column section runs from the "columns" marker to the "constants" marker. If
                // either marker is missing, the message is left as it is.
                int columnsEnd = columnsStart < 0 ? -1 : text.IndexOf("The following constants are available:", columnsStart, StringComparison.Ordinal);
                if(columnsEnd < 0) {
                    continue;
                }
                columnsStart += "The following columns are available:".Length;
                // Entries are separated by " ||| " and the section ends with ';'. For example, "
                // [Name] text ||| [Orders] list -> Children: ...;" splits into two entries.
                string[] entries = text.Substring(columnsStart, columnsEnd - columnsStart).Trim().TrimEnd(';').Split(" ||| ");
                List<string> filtered = new List<string>();
                foreach(string entry in entries) {
                    // The column name is the bracketed text at the start of an entry. It must
                    // match an element of the visible set under that set's own comparer.
                    Match match = Regex.Match(entry, @"^\s*\[([^\]]+)\]");
                    if(match.Success && visible.Contains(match.Groups[1].Value)) {
                        // Everything from "-> Children:" onward is dropped, so nested levels never
                        // reach the model.
                        int children = entry.IndexOf("-> Children:", StringComparison.Ordinal);
                        filtered.Add((children >= 0 ? entry.Substring(0, children) : entry).Trim());
                    }
                }
                // If fewer than three entries match, the message is kept whole rather than leaving
                // the model with almost no columns.
                if(filtered.Count < 3) {
                    Log($"Spaltenliste nicht reduziert: nur {filtered.Count} von {entries.Length} Einträgen passen zu den sichtbaren Spalten.");
                    continue;
                }
                // The rebuilt text is the prefix up to the end of the marker, a space, the kept
                // entries, "; " and the original text from the constants marker on. For example,
                // keeping 3 of 40 entries shortens only the middle part.
                string reducedText = text.Substring(0, columnsStart) + " " + string.Join(" ||| ", filtered) + "; " + text.Substring(columnsEnd);
                Log($"Spaltenliste reduziert: {filtered.Count} von {entries.Length} Einträgen, {text.Length} auf {reducedText.Length} Zeichen.");
                // Only the role, text and author name carry over to the new message.
                list[i] = new ChatMessage(message.Role, reducedText) { AuthorName = message.AuthorName };
            }
            return list;
        }

        /// <summary>
        /// A blank or unset environment variable falls back to the config value, which may itself
        /// be null.
        /// </summary>
        private static string Pick(string variable, string configValue) {
            string env = Environment.GetEnvironmentVariable(variable);
            return !string.IsNullOrWhiteSpace(env) ? env : configValue;
        }

        // Protokolliert Aufrufe und Antworten; bricht Aufrufe nach 60 Sekunden ab,
        // falls die KI gar nicht oder nur sehr im Schneckentempo antwortet.
        private sealed class LoggingChatClient(IChatClient inner) : DelegatingChatClient(inner) {
            // Nicht am Zeitlimit des Aufrufers orientieren: der Client übergibt sein Abbruchsignal ohne eigenes Limit.
            private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

            /// <summary>
            /// The message reads its seconds from CallTimeout, so changing the limit keeps the text
            /// correct.
            /// </summary>
            private static TimeoutException CreateTimeoutException() =>
                new TimeoutException($"KI: keine Antwort innerhalb von {CallTimeout.TotalSeconds:0} Sekunden. Das Modell ist zu langsam oder nicht erreichbar.");

            public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages,
                ChatOptions options = null, CancellationToken cancellationToken = default) {
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                Log("Aufruf gestartet.");
                // The reduction runs before logging, so the log shows exactly what is sent.
                List<ChatMessage> reduced = ReduceFilterColumns(messages);
                LogContent("Anfrage", reduced);
                using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source fires on either the caller's cancellation or the 60-second
                // limit.
                timeoutSource.CancelAfter(CallTimeout);
                try {
                    ChatResponse response = await base.GetResponseAsync(reduced, options, timeoutSource.Token);
                    Log($"Aufruf ok nach {watch.ElapsedMilliseconds} ms.");
                    LogContent("Antwort", response.Messages);
                    // Uses the reduced messages and runs only after a successful response.
                    NotifySmartPaste(reduced);
                    return response;
                }
                catch(OperationCanceledException) when(timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested) {
                    // This branch is reached only when the local limit fired and the caller did
                    // not cancel. A caller's cancellation goes to the generic catch below, which
                    // logs it and rethrows it unchanged.
                    Log($"Aufruf abgebrochen nach {watch.ElapsedMilliseconds} ms (Zeitlimit).");
                    throw CreateTimeoutException();
                }
                catch(Exception x) {
                    Log($"Aufruf fehlgeschlagen nach {watch.ElapsedMilliseconds} ms: {x}");
                    throw;
                }
            }

            /// <summary>
            /// Unlike the non-streaming path, request and response text are not logged here and
            /// Smart Paste is not notified. The 60 seconds are counted once from the start and
            /// cover the whole stream, not each chunk.
            /// </summary>
            public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages,
                ChatOptions options = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default) {
                Log("Streaming-Aufruf gestartet.");
                using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(CallTimeout);
                // await using disposes the inner enumerator even when the consumer stops reading
                // early.
                await using IAsyncEnumerator<ChatResponseUpdate> enumerator = base.GetStreamingResponseAsync(ReduceFilterColumns(messages), options, timeoutSource.Token).GetAsyncEnumerator(timeoutSource.Token);
                while(true) {
                    bool more;
                    try {
                        // Only MoveNextAsync sits inside the try, because C# forbids yield return
                        // within a try block that has a catch clause.
                        more = await enumerator.MoveNextAsync();
                    }
                    catch(OperationCanceledException) when(timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested) {
                        Log("Streaming-Aufruf abgebrochen (Zeitlimit).");
                        throw CreateTimeoutException();
                    }
                    catch(Exception x) {
                        Log($"Streaming-Aufruf fehlgeschlagen: {x}");
                        throw;
                    }
                    if(!more) {
                        Log("Streaming-Aufruf ok.");
                        yield break;
                    }
                    // Updates are passed through unchanged, one per MoveNextAsync.
                    yield return enumerator.Current;
                }
            }
        }
    }
}
