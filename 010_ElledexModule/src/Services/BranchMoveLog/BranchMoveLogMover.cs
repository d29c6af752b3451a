/*
 * Moves local branch-move log files (BranchMove_*.jsonl) into the central folder one at a time.
 * MovePending picks the files untouched for at least minAge and hands each to MoveFile. MoveFile
 * copies to a temporary file, renames it to its final name, and then deletes the local file.
 * FindTarget picks a free central name, or reports that an equal-length file already lies there,
 * in which case only the local file is deleted. Errors do not leave these methods; they show up as
 * a lower count or as false.
 */
namespace Elledex.Module.Services.BranchMoveLog
{
    /// <summary>
    /// Verschiebt die lokalen Protokolldateien in den zentralen Ordner.
    /// Der Programmlauf darf ihretwegen nicht scheitern; Fehler werden übergangen.
    /// Kopie und Löschen sind nicht atomar; beim Abbruch dazwischen liegt die Datei in beiden Ordnern.
    /// </summary>
    public static class BranchMoveLogMover
    {
        public static int MovePending(string localFolder, string centralFolder, TimeSpan minAge)
        {
            // Blank folder settings turn the move off and report 0.
            if (string.IsNullOrWhiteSpace(centralFolder) || string.IsNullOrWhiteSpace(localFolder))
            {
                return 0;
            }

            string[] files;
            try
            {
                // A missing local folder means there is nothing to move, not an error.
                files = Directory.Exists(localFolder) ? Directory.GetFiles(localFolder, "BranchMove_*.jsonl") : Array.Empty<string>();
            }
            catch
            {
                // If the folder cannot be listed, the method reports 0 and a later call tries
                // again.
                return 0;
            }

            var moved = 0;
            foreach (string file in files)
            {
                try
                {
                    // Recently written files are left for a later call; for example, with minAge
                    // at 5 minutes, a file last written 2 minutes ago is skipped.
                    if (DateTime.Now - File.GetLastWriteTime(file) < minAge)
                    {
                        continue;
                    }
                    if (MoveFile(file, centralFolder))
                    {
                        moved++;
                    }
                }
                catch
                {
                    // beim nächsten Mal erneut versuchen
                }
            }
            return moved;
        }

        /// <summary>Kopiert die Datei in den zentralen Ordner und löscht dann die lokale. True, wenn die lokale weg ist.</summary>
        public static bool MoveFile(string localFile, string centralFolder)
        {
            // A missing local file counts as not moved.
            if (string.IsNullOrWhiteSpace(localFile) || string.IsNullOrWhiteSpace(centralFolder) || !File.Exists(localFile))
            {
                return false;
            }

            string? temp = null;
            try
            {
                Directory.CreateDirectory(centralFolder);
                // FileShare.None makes the open fail while another handle on the file is open, and
                // that failure ends in false.
                using (var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // The size of the open source is compared against existing central files to
                    // decide whether this content is already there.
                    string? target = FindTarget(centralFolder, Path.GetFileName(localFile), source.Length);
                    if (target != null)
                    {
                        // The copy goes to a .tmp name first, so the final name appears in the
                        // central folder only once the copy is complete.
                        temp = target + ".tmp";
                        using (var copy = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            source.CopyTo(copy);
                        }
                        // File.Move without overwrite throws if the target appeared meanwhile; the
                        // catch then removes the temp file and the method returns false.
                        File.Move(temp, target);
                        temp = null;
                    }
                }
                // Runs after the source stream is closed, since the open exclusive handle would
                // block the delete; it is also reached when FindTarget returned null.
                File.Delete(localFile);
                return true;
            }
            catch
            {
                try
                {
                    if (temp != null)
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        // null, wenn eine gleich lange Datei dieses Namens schon zentral liegt
        static string? FindTarget(string centralFolder, string fileName, long length)
        {
            string stem = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            // Candidates are the name, then name_1, name_2 and so on, so BranchMove_x.jsonl is
            // followed by BranchMove_x_1.jsonl; the loop stops at the first free name or the first
            // equal-length file.
            for (int number = 0; ; number++)
            {
                string candidate = Path.Combine(centralFolder, number == 0 ? fileName : $"{stem}_{number}{extension}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
                // An equal length is taken to mean this file was already moved.
                if (new FileInfo(candidate).Length == length)
                {
                    return null;
                }
            }
        }
    }
}
