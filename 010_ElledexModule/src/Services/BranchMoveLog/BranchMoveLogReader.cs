/*
 * Scans the given folders for `BranchMove_*.jsonl` files and parses each non-blank line into a
 * `BranchMoveLogLine`. It then groups the lines by `Oid` and folds each group, in time order, into
 * one entry. Lines that fail to parse, lack an `Oid`, carry a newer format version, or belong to a
 * group that never gets a `Type` are counted as skipped. Errors on folders or files are swallowed,
 * so the result holds whatever could be read.
 */
namespace Elledex.Module.Services.BranchMoveLog;

using Elledex.Module.BusinessObjects;

/// <summary>
///     Reads all BranchMove run files from the known log folders and reduces events to entry states.
/// </summary>
public static class BranchMoveLogReader
{
    public const string FilePattern = "BranchMove_*.jsonl";

    /// <summary>
    /// Returns true at the first folder holding a matching file. Blank folder names and
    /// case-insensitive duplicates are ignored.
    /// </summary>
    public static bool HasLogFiles(IEnumerable<string> folders)
    {
        // Drive-letter network paths may require authentication to answer the
        // existence check – treat failures as "no files" and continue.
        foreach (var folder in folders.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            try
            {
                if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, FilePattern).Any()) return true;
            }
            catch
            {
            }

        return false;
    }

    public static BranchMoveLogReadResult Read(IEnumerable<string> folders)
    {
        // `Ordinal` is the insertion index across all files. It breaks ties between lines with
        // equal `UpdatedAt`, so that file and line order decides.
        var all = new List<(BranchMoveLogLine Line, int Ordinal)>();
        var skipped = 0;

        foreach (var folder in folders.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var foundFiles = Array.Empty<string>();
            try
            {
                if (Directory.Exists(folder)) foundFiles = Directory.GetFiles(folder, FilePattern);
            }
            catch
            {
                // An inaccessible folder is skipped silently and adds nothing to the skip count.
                continue;
            }

            foreach (var file in foundFiles) skipped += ReadFile(file, all);
        }

        var result = new List<BranchMoveLogLine>();
        foreach (var group in all.GroupBy(x => x.Line.Oid))
        {
            var entry = new BranchMoveLogLine
            {
                Oid = group.Key
            };
                // Lines are applied oldest first, so for each field the latest non-null value
                // wins. Example: `Status` "Started" at 10:00, null at 10:05, "Done" at 10:10 gives
                // "Done".
                foreach (var item in group.OrderBy(x => x.Line.UpdatedAt).ThenBy(x => x.Ordinal))
                    Merge(entry, item.Line);
                // A group where no line set `Type` is dropped, and all its lines count as skipped.
                // For example, three such lines add 3.
                if (entry.Type == null)
                {
                    skipped += group.Count();
                    continue;
                }
                result.Add(entry);
        }

        return new BranchMoveLogReadResult(result, skipped);
    }

    /// <summary>
    /// Appends accepted lines to the shared list and returns this file's skip count. Each line's
    /// ordinal is the list length at the time it is added, so ordinals stay unique across files.
    /// </summary>
    private static int ReadFile(string file, List<(BranchMoveLogLine Line, int Ordinal)> lines)
    {
        var skipped = 0;
        try
        {
            // FileShare.ReadWrite: the writer may hold the file open even with a
            // ShareRead writer, so allow concurrent reads.
            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader reader = new(stream);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines are neither kept nor counted as skipped.
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var parsed = BranchMoveLogJson.Deserialize(line);
                    // Rejects lines that deserialize to null, have an empty `Oid`, or have a
                    // `Version` above `CurrentVersion`.
                    if (parsed == null || parsed.Oid == Guid.Empty || parsed.Version > BranchMoveLogLine.CurrentVersion)
                        skipped++;
                    else
                        lines.Add((parsed, lines.Count));
                }
                catch
                {
                    skipped++;
                }
            }
        }
        catch
        {
        }

        // If opening or reading fails partway, lines already appended stay, and only the skips
        // counted so far are returned.
        return skipped;
    }

    /// <summary>
    /// A null field in the source keeps the earlier value, so partial update lines only change the
    /// fields they carry.
    /// </summary>
    private static void Merge(BranchMoveLogLine target, BranchMoveLogLine source)
    {
        target.RunId = source.RunId ?? target.RunId;
        target.CreatedAt = source.CreatedAt ?? target.CreatedAt;
        target.User = source.User ?? target.User;
        target.Type = source.Type ?? target.Type;
        target.Status = source.Status ?? target.Status;
        target.TaskOid = source.TaskOid ?? target.TaskOid;
        target.OITaskID = source.OITaskID ?? target.OITaskID;
        target.TaskSubject = source.TaskSubject ?? target.TaskSubject;
        target.Branch = source.Branch ?? target.Branch;
        target.EntryOids = source.EntryOids ?? target.EntryOids;
        target.SourcePath = source.SourcePath ?? target.SourcePath;
        target.TargetPath = source.TargetPath ?? target.TargetPath;
        target.ReasonException = source.ReasonException ?? target.ReasonException;
        target.ReasonMessage = source.ReasonMessage ?? target.ReasonMessage;

        target.Linked = source.Linked ?? target.Linked;
        // Keeps the largest `UpdatedAt` rather than the last one applied.
        if (source.UpdatedAt > target.UpdatedAt) target.UpdatedAt = source.UpdatedAt;
    }
}
