/*
 * Reads the log lines of the central folder and then the local folder through BranchMoveLogReader,
 * and turns them into BranchMoveLogEntry objects for display. The reader's count of skipped lines
 * is kept alongside the entries. When the user may not see paths, file paths, the root paths of
 * linked entries and any occurrences of the source and target paths inside ReasonMessage are
 * masked through PathDisclosure. GetSkippedLinesMessage builds the German warning for that count.
 */
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Services.BranchMoveLog
{
    /// <summary>
    /// Mehrere Bereiche schreiben jeweils ihr eigenes Protokoll; zentral wird es zu einer gesammelten Liste zusammengelegt.
    /// </summary>
    public static class BranchMoveLogLoader
    {
        public static BranchMoveLogLoadResult Load(IBranchMoveLogFolders folders, bool canSeePaths = true)
        {
            // Central folder first, then local; how lines from both folders are combined is
            // decided by the reader.
            BranchMoveLogReadResult read = BranchMoveLogReader.Read(new[] { folders.CentralFolder, folders.LocalFolder });
            var entries = read.Entries.Select(x => ToEntry(x, canSeePaths)).ToList();
            return new BranchMoveLogLoadResult(entries, read.SkippedLines);
        }

        public static string GetSkippedLinesMessage(int skippedLines)
        {
            // Zero or a negative count yields an empty string, which the caller treats as no
            // warning.
            if (skippedLines <= 0)
            {
                return string.Empty;
            }
            // Verb and noun follow the count: 1 gives "konnte 1 Zeile … wird", while 3 gives
            // "konnten 3 Zeilen … werden".
            return $"Im Protokoll von \"Bereich ändern\" konnte{(skippedLines == 1 ? "" : "n")} {skippedLines} Zeile{(skippedLines == 1 ? "" : "n")} nicht gelesen werden (defekt oder von einer neueren Version) und {(skippedLines == 1 ? "wird" : "werden")} nicht angezeigt.";
        }

        /// <summary>
        /// Missing values get defaults: Type and Status take the enum default, CreatedAt falls back
        /// to UpdatedAt, TaskOid becomes Guid.Empty, and the lists become empty.
        /// </summary>
        static BranchMoveLogEntry ToEntry(BranchMoveLogLine line, bool canSeePaths) => new BranchMoveLogEntry
        {
            Oid = line.Oid,
            Type = line.Type ?? default,
            Status = line.Status ?? default,
            CreatedAt = line.CreatedAt ?? line.UpdatedAt,
            UpdatedAt = line.UpdatedAt,
            User = line.User,
            OITaskID = line.OITaskID,
            TaskSubject = line.TaskSubject,
            Branch = line.Branch,
            SourcePath = PathDisclosure.MaskFilePath(line.SourcePath, canSeePaths),
            TargetPath = PathDisclosure.MaskFilePath(line.TargetPath, canSeePaths),
            ReasonException = line.ReasonException,
            ReasonMessage = PathDisclosure.MaskText(line.ReasonMessage, canSeePaths, new[] { line.SourcePath, line.TargetPath }),
            RunId = line.RunId,
            TaskOid = line.TaskOid ?? Guid.Empty,
            EntryOids = line.EntryOids ?? Array.Empty<Guid>(),
            Linked = (line.Linked ?? Array.Empty<BranchMoveLogLinkedEntry>())
                .Select(x =>
                {
                    // With paths visible, the stored linked entries are passed through unchanged;
                    // otherwise each one is copied with only its RootPath masked.
                    if (canSeePaths)
                    {
                        return x;
                    }
                    return new BranchMoveLogLinkedEntry
                    {
                        EntryOid = x.EntryOid,
                        TaskOid = x.TaskOid,
                        OITaskID = x.OITaskID,
                        Subject = x.Subject,
                        Branch = x.Branch,
                        RootPath = PathDisclosure.MaskRootPath(x.RootPath, false)
                    };
                }).ToList()
        };
    }
}
