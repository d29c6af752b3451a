namespace Elledex.Mail;

/// <summary>
/// One file the mover put at its destination. Moved means the source is gone (the file was
/// owned and moved); otherwise the file was copied and the source is still there.
/// </summary>
public sealed record MailFileMove(string Source, string Destination, bool Moved);

/// <summary>
/// What a rollback did: the moves it undid, and those it could not or would not undo, each with
/// the reason. A file in NotRestored is still at its destination.
/// </summary>
public sealed class MailFileRollbackResult
{
    public static MailFileRollbackResult Empty { get; } = new([], []);

    public MailFileRollbackResult(IReadOnlyList<MailFileMove> restored, IReadOnlyList<(MailFileMove, string)> notRestored)
    {
        Restored = restored ?? [];
        NotRestored = notRestored ?? [];
    }

    public IReadOnlyList<MailFileMove> Restored { get; }

    public IReadOnlyList<(MailFileMove, string)> NotRestored { get; }
}

/// <summary>
/// Moves or copies the files of one filing and remembers them, so that a failed filing can put
/// them back (Rollback) or leave them and report them (Abandon).
/// </summary>
public sealed class MailFileMover
{
    private readonly List<MailFileMove> _moves = [];

    public MailFileMover(IMailFileSystem fileSystem)
    {
        FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public IMailFileSystem FileSystem { get; }

    /// <summary>The files put at their destination so far, in order.</summary>
    public IReadOnlyList<MailFileMove> Moves => _moves;

    /// <summary>
    /// Puts the source file at the destination, creating the destination folder first. An owned
    /// source is moved, any other one is copied and stays where it is.
    /// </summary>
    public void Move(string source, string destination, string destinationDirectory, bool ownsSource)
    {
        ArgumentException.ThrowIfNullOrEmpty(source);
        ArgumentException.ThrowIfNullOrEmpty(destination);
        if (!string.IsNullOrEmpty(destinationDirectory) && !FileSystem.DirectoryExists(destinationDirectory))
        {
            FileSystem.CreateDirectory(destinationDirectory);
        }
        if (ownsSource)
        {
            FileSystem.MoveFile(source, destination);
        }
        else
        {
            FileSystem.CopyFile(source, destination);
        }
        _moves.Add(new MailFileMove(source, destination, ownsSource));
    }

    /// <summary>
    /// Undoes the moves, last first: a copy is deleted at the destination, a moved file goes back
    /// to its source. A moved file whose source folder is watched (isWatchedFolder) stays at the
    /// destination, since the folder watcher would import it again at once. Failures are reported,
    /// not thrown. The mover is empty afterwards.
    /// </summary>
    public MailFileRollbackResult Rollback(Func<string, bool> isWatchedFolder)
    {
        var restored = new List<MailFileMove>();
        var notRestored = new List<(MailFileMove, string)>();
        for (int i = _moves.Count - 1; i >= 0; i--)
        {
            var move = _moves[i];
            try
            {
                if (!move.Moved)
                {
                    if (FileSystem.FileExists(move.Destination))
                    {
                        FileSystem.DeleteFile(move.Destination);
                    }
                    restored.Add(move);
                    continue;
                }

                string sourceDirectory = Path.GetDirectoryName(move.Source);
                if (isWatchedFolder != null && sourceDirectory != null && isWatchedFolder(sourceDirectory))
                {
                    notRestored.Add((move, "Der Quellordner wird überwacht, die Datei bleibt am Ziel."));
                    continue;
                }
                if (FileSystem.FileExists(move.Source))
                {
                    notRestored.Add((move, "Am Quellpfad liegt bereits eine Datei."));
                    continue;
                }
                if (sourceDirectory != null && !FileSystem.DirectoryExists(sourceDirectory))
                {
                    FileSystem.CreateDirectory(sourceDirectory);
                }
                FileSystem.MoveFile(move.Destination, move.Source);
                restored.Add(move);
            }
            catch (Exception ex)
            {
                notRestored.Add((move, ex.Message));
            }
        }
        _moves.Clear();
        return new MailFileRollbackResult(restored, notRestored);
    }

    /// <summary>
    /// Leaves every file at its destination and reports each one as not restored with the reason.
    /// The mover is empty afterwards.
    /// </summary>
    public MailFileRollbackResult Abandon(string reason)
    {
        var notRestored = _moves.Select(m => (m, reason)).ToList();
        _moves.Clear();
        return new MailFileRollbackResult([], notRestored);
    }
}
