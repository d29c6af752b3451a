using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Elledex.Extensions;

namespace Elledex.Module.Helpers;

/// <summary>
/// Ergebnis eines Abgleich-Laufs (<see cref="DeliveredSignatureTracker.Prune"/>): was gelöscht wurde.
/// </summary>
public sealed record SignaturePruneResult(
    SignaturePruneOutcome Outcome,
    IReadOnlyList<string> Deleted,
    IReadOnlyList<string> Failed,
    int TrackedCount,
    int ToDeleteCount)
{
    /// <summary>Verweigerte Einträge (außerhalb des Signaturordners); werden nicht gelöscht.</summary>
    public IReadOnlyList<string> Rejected { get; init; } = [];
}

/// <summary>
/// Merkt sich die Dateien des lokalen Signaturordners und löscht abgeglichen, was nicht mehr auf dem Server liegt.<para/>
/// Die Liste liegt als Nur-Text unter <c>%LOCALAPPDATA%\Fischer Software\Elledex\SignatureFiles.track</c>,
/// nach einer Kopfzeile ein Pfad je Zeile, relativ zum Signaturordner.
/// </summary>
public sealed class DeliveredSignatureTracker(string trackFilePath)
{
    private readonly string trackFilePath = trackFilePath ?? throw new ArgumentNullException(nameof(trackFilePath));
    private const string Header = "Elledex-Signaturen v1";

    /// <summary>
    /// Höchstanteil (in Prozent) der gemerkten Einträge, der in einem Lauf gelöscht werden darf; darüber wird
    /// nichts gelöscht.
    /// </summary>
    public const int MaxDeletePercent = 70;

    /// <summary>Schwelle erst ab so vielen gemerkten Einträgen; darunter ist jede Löschung zulässig.</summary>
    public const int MinTrackedForThreshold = 10;

    public static DeliveredSignatureTracker Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Pelnenix Software", "Elledex", "SignatureFiles.track"));

    /// <summary>
    /// Aufräum-Lauf: was im lokalen Ordner liegt und nicht mehr in <paramref name="sourceFiles"/> vorkommt, ist auf dem
    /// Server verschwunden und wird gelöscht. <paramref name="sourceFiles"/> muss die <b>vollständige</b> Liste sein.
    /// Gelöscht wird nur unter <paramref name="localRoot"/>.
    /// </summary>
    public SignaturePruneResult Prune(IEnumerable<string> sourceFiles, string localRoot)
    {
        ArgumentNullException.ThrowIfNull(sourceFiles);
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);

        // Blank entries are dropped, and '/' is unified to the platform separator. Comparison
        // ignores case, so "A/x.htm" and "a\X.htm" are one entry.
        HashSet<string> source = new(sourceFiles.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Normalize),
            StringComparer.OrdinalIgnoreCase);
        // Leerer Server-Abruf darf keine Löschung auslösen, und ohne Grundstand auch nicht: sonst
        // würde beim ersten Lauf der gesamte Bestand gelöscht.
        if (source.Count == 0)
            return new(SignaturePruneOutcome.SkippedSourceEmpty, [], [], 0, 0);

        HashSet<string>? tracked;
        try
        {
            // Three outcomes: null means no baseline yet, an exception means unusable, and
            // otherwise a set to compare against.
            tracked = Load();
        }
        catch (InvalidDataException)
        {
            // Unbekanntes Header-Format (fremde Datei unter dem Pfad): ersetzen durch frischen Grundstand.
            // Ohne eigenes Format würde der rohe Inhalt als "Dateipfade" eingelesen.
            Save(source);
            return new(SignaturePruneOutcome.Seeded, [], [], source.Count, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(SignaturePruneOutcome.SkippedTrackUnreadable, [], [], 0, 0);
        }

        // First run only records the server list as the baseline and deletes nothing.
        if (tracked is null)
        {
            Save(source);
            return new(SignaturePruneOutcome.Seeded, [], [], source.Count, 0);
        }

        // Sorted so deletion order and the reported lists are stable between runs.
        List<string> stale = tracked.Where(x => !source.Contains(x))
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

        // Threshold example: with 20 tracked entries, 14 stale are allowed (1400 > 1400 is false)
        // but 15 are not. Below 10 tracked entries there is no limit.
        if (tracked.Count >= MinTrackedForThreshold && stale.Count * 100 > tracked.Count * MaxDeletePercent)
        {
            // Veralteter Grundbestand oder abgerissener Abgleich: nichts löschen, nur den gültigen
            // Stand übernehmen, damit sich die Schwelle nicht bei jedem Lauf neu auswirkt.
            tracked.UnionWith(source);
            Save(tracked);
            return new(SignaturePruneOutcome.SkippedThreshold, [], [], tracked.Count, stale.Count);
        }

        List<string> deleted = [];
        List<string> retained = [];
        List<string> rejected = [];
        // Trailing separator removed so that root + separator forms exactly one prefix in the
        // containment checks.
        string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(localRoot));

        foreach (string relative in stale)
        {
            // Entries that could escape the root are reported as rejected and are not kept in the
            // new baseline.
            string? filePath = ResolveInside(rootFull, relative);
            if (filePath is null)
            {
                rejected.Add(relative);
                continue;
            }

            try
            {
                if (DeleteFile(filePath))
                    deleted.Add(relative);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Files already gone count neither as deleted nor as retained, so they drop out of
                // the list.
                retained.Add(relative);    // löschbar in der Liste halten, nächster Lauf versucht erneut
                continue;
            }

            // Only runs after a successful or unneeded delete; a locked file leaves its folders
            // alone.
            TryRemoveEmptyParents(filePath, rootFull);
        }

        // Neuer Grundbestand: was auf dem Server liegt plus was gehalten
        // bleibt (fehlgeschlagene Löschungen). Abgelehnte Einträge fallen heraus.
        HashSet<string> updated = new(source, StringComparer.OrdinalIgnoreCase);
        // Retained entries stay tracked even though the server no longer lists them, so the next
        // run sees them as stale again.
        updated.UnionWith(retained);

        // Skips the write when nothing changed, which avoids rewriting the file on every quiet
        // run.
        if (!updated.SetEquals(tracked))
            Save(updated);

        return new(SignaturePruneOutcome.Completed, deleted, retained, tracked.Count, stale.Count)
        {
            Rejected = rejected,
        };
    }

    /// <summary>Liest den Grundbestand; <c>null</c>, wenn noch keiner angelegt wurde.</summary>
    /// <exception cref="InvalidDataException">Die Datei hat kein bekanntes Format.</exception>
    private HashSet<string>? Load()
    {
        if (!File.Exists(trackFilePath))
            return null;

        string[] lines = File.ReadAllLines(trackFilePath);
        // A missing or different first line means a file that is not ours. This throws, and Prune
        // then reseeds instead of reading foreign lines as paths.
        if (lines.Length == 0 || lines[0].Trim() != Header)
            throw new InvalidDataException("Unbekanntes Format der Track-Datei für Signaturen.");

        return new(lines.Skip(1).Where(x => !string.IsNullOrWhiteSpace(x)).Select(Normalize), StringComparer.OrdinalIgnoreCase);
    }

    private void Save(IEnumerable<string> entries)
    {
        try
        {
            string? folder = Path.GetDirectoryName(trackFilePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // Erst in Arbeitsdatei, dann umbenennen: schlägt das Schreiben fehl, bleibt die alte gültige Datei.
            string tempPath = trackFilePath + ".tmp";
            // Entries are written sorted and after the header line, matching what Load expects to
            // read back.
            File.WriteAllLines(tempPath, new[] { Header }.Concat(entries.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)));
            // The replace only happens after the full write succeeded.
            File.Move(tempPath, trackFilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Write failures are logged and swallowed; Prune still returns its result, and the
            // next run works from the old file.
            ex.Save("Track-Datei der Signaturen konnte nicht geschrieben werden", false, true);
        }
    }

    private static string Normalize(string relativePath) =>
        relativePath.Trim().Replace('/', Path.DirectorySeparatorChar);

    /// <summary>
    /// Löst einen Grundbestand-Eintrag im Dateisystem auf. Liefert <c>null</c>, wenn der Eintrag
    /// <b>nicht</b> im lokalen Ordner landen darf: Pfadausbruch (..), Laufwerkspfad, abschließender
    /// Trenner (würde dann einen ganzen Ordner löschen) oder ein Wiederanalyse-Punkt unterwegs.
    /// </summary>
    private static string? ResolveInside(string rootFull, string relative)
    {
        // A trailing separator would name a folder rather than a file; rooted paths would ignore
        // rootFull in Combine.
        if (Path.IsPathRooted(relative) || relative.EndsWith(Path.DirectorySeparatorChar))
            return null;
        // "." and ".." segments are refused outright, even where GetFullPath would keep the result
        // inside the root.
        if (relative.Split(Path.DirectorySeparatorChar).Any(part => part == ".." || part == "."))
            return null;

        string filePath;
        try
        {
            filePath = Path.GetFullPath(Path.Combine(rootFull, relative));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // The prefix check includes the separator, so a sibling such as "Sig2" does not pass for a
        // root "Sig".
        if (!filePath.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;

        // Steht über Junctions oder Verknüpfungen im Ordner: der Ordnername ist irreführend, der Inhalt
        // liegt außerhalb. Löschungen unter einem Wiederanalyse-Punkt werden nicht ausgeführt.
        for (string? cursor = Path.GetDirectoryName(filePath);
             !string.IsNullOrEmpty(cursor) && cursor.Length > rootFull.Length;
             cursor = Path.GetDirectoryName(cursor))
        {
            // Walks each folder between the file and the root. Any reparse point, or any folder
            // that cannot be inspected, refuses the entry.
            try
            {
                if (Directory.Exists(cursor) && new DirectoryInfo(cursor).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        return filePath;
    }

    /// <returns><c>true</c> bei wirklicher Löschung, <c>false</c> wenn die Datei schon weg ist.</returns>
    private static bool DeleteFile(string path)
    {
        if (!File.Exists(path))
            return false;

        FileAttributes attributes = File.GetAttributes(path);
        // A read-only flag would make File.Delete fail, so it is cleared first.
        if (attributes.HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);

        File.Delete(path);
        return true;
    }

    private static void TryRemoveEmptyParents(string filePath, string rootFull)
    {
        try
        {
            RemoveEmptyParents(filePath, rootFull);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Aufräumen des Ordners ist nur Komfort, was übrig bleibt, ist leer.
        }
    }

    /// <summary>Entfernt Unterordner, die durch das Löschen leer geworden sind. Den Stammordner selbst nie.</summary>
    private static void RemoveEmptyParents(string filePath, string rootFull)
    {
        string? folder = Path.GetDirectoryName(filePath);
        // Stops at the first non-empty folder and never reaches the root itself, because of the
        // length and prefix conditions.
        while (!string.IsNullOrEmpty(folder) && folder.Length > rootFull.Length &&
               folder.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            // The non-recursive delete fails instead of removing contents if a file appears in the
            // meantime.
            Directory.Delete(folder, false);
            folder = Path.GetDirectoryName(folder);
        }
    }
}
