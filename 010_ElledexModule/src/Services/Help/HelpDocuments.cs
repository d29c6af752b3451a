/*
 * Reads Markdown help documents embedded in the assembly as resources named with the Elledex.Docs.
 * prefix plus the file name, and renders them into a complete HTML page with Markdig. Each name
 * must pass IsSimpleName first, so only plain file names reach the resource lookup.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Markdig;

namespace Elledex.Module.Services.Help
{
    public static class HelpDocuments
    {
        /// <summary>
        /// File name of the branch-move guide, appended to ResourcePrefix for the lookup.
        /// </summary>
        public const string BranchMoveGuide = "BereichAendern_Bedienung.md";

        const string ResourcePrefix = "Elledex.Docs.";
        const string Style = "body { font-family: 'Segoe UI'; font-size: 10pt; } h1 { font-size: 18pt; } h2 { font-size: 14pt; } h3 { font-size: 11pt; } code { font-family: Consolas; }";
        /// <summary>
        /// Pipe tables and extra emphasis are enabled; DisableHtml makes raw HTML in the Markdown
        /// come out as text rather than markup.
        /// </summary>
        static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseEmphasisExtras()
            .DisableHtml()
            .Build();

        /// <summary>
        /// Returns false both for rejected names and for resources that are not embedded.
        /// </summary>
        public static bool Exists(string name) =>
            IsSimpleName(name) && Assembly.GetExecutingAssembly().GetManifestResourceInfo(ResourcePrefix + name) != null;

        public static string ReadMarkdown(string name)
        {
            if (!IsSimpleName(name))
            {
                // A rejected name is reported exactly like a missing resource.
                throw new FileNotFoundException("Die Anleitung gibt es nicht.", name);
            }

            using Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + name)
                ?? throw new FileNotFoundException("Die Anleitung gibt es nicht.", name);
            using var reader = new StreamReader(resource, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        public static string ToHtml(string markdown)
        {
            // Blank input yields an empty string without calling Markdig.
            if (string.IsNullOrWhiteSpace(markdown))
            {
                return string.Empty;
            }

            // ohne Linie bleibt die Zelle nur ein Rechteck aus Leerzeichen
            return Markdig.Markdown.ToHtml(markdown, Pipeline).Replace("<table>", "<table border=\"1\" cellpadding=\"4\" cellspacing=\"0\">");
        }

        /// <summary>
        /// ReadMarkdown throws FileNotFoundException for unknown names, so a caller can check
        /// Exists first.
        /// </summary>
        public static string GetHtmlDocument(string name) =>
            "<!DOCTYPE html>" + Environment.NewLine +
            "<html><head><meta charset=\"utf-8\"><style>" + Style + "</style></head><body>" + Environment.NewLine +
            ToHtml(ReadMarkdown(name)) + "</body></html>";

        /// <summary>
        /// Rejects blank names, slashes, backslashes, colons and any "..", so for example "../x.md"
        /// and "C:x.md" both fail.
        /// </summary>
        static bool IsSimpleName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(new[] { '\\', '/', ':' }) < 0 && !name.Contains("..", StringComparison.Ordinal);
    }
}
