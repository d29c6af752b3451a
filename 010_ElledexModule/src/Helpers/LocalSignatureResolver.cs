/*
 * Fills placeholder tokens in the user's local mail signature and stationery files with that
 * user's property values. Resolve first compares a hash of the properties with a stored marker. On
 * a mismatch it recopies all templates, so that values of an earlier user do not remain. It then
 * processes the matching files of every configured folder in parallel. HTML files get regex text
 * replacement; other formats are loaded and saved through a DevExpress RichEditDocumentServer.
 * Both paths restore the file's original write time. The marker is updated only when the copy
 * succeeded and no file failed, so an incomplete run is repeated on the next call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Helpers;

/// <summary>
/// Löst die {Properties} der lokalen E-Mail-Vorlagen in AppData mit den BO-Properties des Benutzers auf; kopiert die Vorlagen
/// zuvor vollständig neu, wenn sich diese Properties geändert haben. Nicht übergebene {Properties} bleiben unverändert.
/// </summary>
public sealed class LocalSignatureResolver
{
    static readonly string[] SignatureExtensions = [".rtf", ".htm", ".txt", ".html" ];

    readonly IReadOnlyList<string> folderPaths;
    readonly SignaturePropsMarker marker;
    readonly Func<bool> copyTemplatesCompletely;

    public LocalSignatureResolver(IEnumerable<string> folderPaths, SignaturePropsMarker marker,
            Func<bool> copyTemplatesCompletely) {
        ArgumentNullException.ThrowIfNull(folderPaths);
        // The folder list is materialized once, so every later enumeration sees the same paths.
        this.folderPaths = folderPaths.ToList();
        this.marker = marker ?? throw new ArgumentNullException(nameof(marker));
        this.copyTemplatesCompletely = copyTemplatesCompletely ?? throw new ArgumentNullException(nameof(copyTemplatesCompletely));
    }

    /// <summary>Signatur- und Briefpapierordner des Benutzers in AppData.</summary>
    public static LocalSignatureResolver CreateDefault() {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return new LocalSignatureResolver([
                Path.Combine(appData, @"Microsoft\Signatures"),
                Path.Combine(appData, @"Microsoft\Stationery")
            ],
            SignaturePropsMarker.Default,
            copyTemplatesCompletely: () => EmailDialogOptions.InitTemplateFiles(true));
    }

    /// <param name="propList">Benutzer-Properties (Name, Vorname, ..., principal name) als Ersetzungspaare.</param>
    public void Resolve(IEnumerable<(string NameWithoutBrackets, string Value)> propList) {
        try {
            // Registers the code-page provider so that Windows-1252 can be obtained in
            // ResolveHtmlFile.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var props = propList?.ToList();
            // Without properties nothing is replaced and the marker stays as it is.
            if (props == null || props.Count == 0)
                return;

            var hash = SignaturePropsMarker.ComputeHash(props);
            var markerValid = marker.Matches(hash);
            // The full copy runs only when the hash differs; a matching marker skips it.
            var fileCopyOk = markerValid || copyTemplatesCompletely();
            if (!fileCopyOk)
                new InvalidOperationException("E-Mail-Vorlagen konnten nach geänderten Benutzerdaten nicht neu kopiert werden, die lokalen Signaturen enthalten ggf. noch Daten eines anderen Benutzers. Der nächste Start versucht es erneut.").Save("", false, true);
            
            var failedFiles = 0;
            // Files are processed concurrently, so the failure counter is incremented atomically.
            System.Threading.Tasks.Parallel.ForEach(GetSignatureFiles(), file => {
                if (!ResolveFile(file, props))
                    Interlocked.Increment(ref failedFiles);
            });
            // The marker is written last, so a failed copy or any failed file leaves the old hash
            // in place. The next call then copies and resolves again.
            if (!markerValid && fileCopyOk && Volatile.Read(ref failedFiles) == 0)
                marker.Write(hash);
        } catch (Exception ex) {
            ex.Save();
        }
    }

    IEnumerable<FileInfo> GetSignatureFiles() => folderPaths
        .Select(path => new DirectoryInfo(path), true)
        .Where(folder => folder.Exists)
        .SelectMany(folder => folder.EnumerateFiles()
            .Where(file => file.Extension.EqualsAny(SignatureExtensions)));

    /// <summary>Ersetzt die {Properties} einer Vorlage; LastWriteTimeUtc bleibt erhalten.</summary>
    static bool ResolveFile(FileInfo file, IReadOnlyList<(string NameWithoutBrackets, string Value)> props) {
        try {
            // Captured before any change so the original timestamp can be restored after saving.
            var writeTimeUtc = file.LastWriteTimeUtc;
            var format=file.GetDocumentFormat();
            // Files the rich edit server cannot classify count as success and are left untouched.
            if (format == DocumentFormat.Undefined)
                return true; // kein Dokument; mtime bleibt unangetastet zum Vergleich
            if (format == DocumentFormat.Html)
                return ResolveHtmlFile(file, props);
            using var server = new RichEditDocumentServer();
            server.LoadDocument(file.FullName, format);
            var replaced = 0;
            // Each {Name} token is replaced as a whole word, and a null value becomes an empty
            // string. The replacement counts are summed to decide whether the document needs
            // saving.
            foreach (var (nameWithoutBrackets, value) in props)
                replaced += server.Document.ReplaceAll("{" + nameWithoutBrackets + "}", value?.ToString() ?? "", SearchOptions.WholeWord);
            if (replaced > 0) {
                server.SaveDocument(file.FullName, format);
                // Restoring the timestamp keeps the file's write time as it was before resolution.
                file.LastWriteTimeUtc = writeTimeUtc;
            }
            return true;
        } catch (Exception ex) {
            ex.Save();
            return false;
        }
    }

    /// <summary>Textersetzung einzelner {Properties} bzw. umgebender Satzteile am jeweiligen Vorkommen.</summary>
    static bool ResolveHtmlFile(FileInfo file, IReadOnlyList<(string NameWithoutBrackets, string Value)> props) {
        try {
            var writeTimeUtc = file.LastWriteTimeUtc;
            // Falls back to Encoding.Default when code page 1252 cannot be obtained. The same
            // encoding is used to write the file back.
            Encoding? encoding = Encoding.Default;
            try {
                encoding = Encoding.GetEncoding(1252);
            }
            catch {
                /* ignore */
            }

            var original = File.ReadAllText(file.FullName, encoding);
            var current = original;

            foreach (var (nameWithoutBrackets, value) in props) {
                // The pattern matches a whole brace group that contains the name anywhere inside
                // it, so any other text inside the braces is replaced too: {Tel.: Phone} becomes
                // just the value. A name that is part of a longer one also matches, so properties
                // earlier in the list take such groups first.
                current = Regex.Replace(current, @"\{[^{}]*" + Regex.Escape(nameWithoutBrackets) + @"[^{}]*\}", value?.ToString() ?? "");
            }

            // The ordinal comparison means the file is rewritten only when some replacement
            // actually changed the text.
            if (!string.Equals(original, current, StringComparison.Ordinal)) {
                File.WriteAllText(file.FullName, current, encoding);
                file.LastWriteTimeUtc = writeTimeUtc;
            }

            return true;
        } catch (Exception ex) {
            ex.Save();
            return false;
        }
    }
}
