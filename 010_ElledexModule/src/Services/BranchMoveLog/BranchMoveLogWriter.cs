namespace Elledex.Module.Services.BranchMoveLog;

using System.Text;

using Elledex.Module.BusinessObjects;

/// <summary>
///     Own log format with append-only run files in the own Elledex log
///     directories - deliberately no ILogger so that concurrent users never
///     contend on a single file.
/// </summary>
public sealed class BranchMoveLogWriter : IDisposable
{
    // One file per run – avoids any lock contention between concurrent users.
    // Name: "BranchMove_{yyyy-MM-dd_HHmmss}_{User}_{Guid}.jsonl".
    private readonly string folder;
    private readonly object sync = new();
    private StreamWriter? writer;

    public BranchMoveLogWriter(string folder, string? runId = null)
    {
        this.folder = folder;
        // Default RunId has second resolution, e.g. "2024-05-01T09:30:12-jdoe"; explicit ids
        // override it.
        RunId = runId ?? $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss}-{Environment.UserName}";
    }

    public string RunId { get; }
    public string? FilePath { get; private set; }
    public int Count { get; private set; }

    public void Write(BranchMoveLogLine line)
    {
        lock (sync)
        {
            // The file is created lazily on the first write, so a run that logs nothing leaves no
            // file behind.
            if (writer == null)
            {
                Directory.CreateDirectory(folder);
                // User name is stripped of invalid file name characters so the path stays valid.
                var safeUser = new string(Environment.UserName.Where(x => !Path.GetInvalidFileNameChars().Contains(x)).ToArray());
                FilePath = Path.Combine(folder,
                    $"BranchMove_{DateTime.Now:yyyy-MM-dd_HHmmss}_{safeUser}_{Guid.NewGuid().ToString("N")[..8]}.jsonl");
                // CreateNew fails rather than append if the name already exists; the 8-hex-char
                // Guid suffix makes a clash unlikely. AutoFlush keeps each line readable by
                // readers while the run continues.
                writer = new StreamWriter(new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false))
                {
                    AutoFlush = true,
                    NewLine = "\n"
                };
            }

            // Only lines with a Type are counted and stamped with RunId; typeless lines are
            // partial updates to an existing entry.
            if (line.Type != null)
            {
                line.RunId ??= RunId;
                Count++;
            }

            writer.WriteLine(BranchMoveLogJson.Serialize(line));
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            writer?.Dispose();
            writer = null;
        }
    }
}
