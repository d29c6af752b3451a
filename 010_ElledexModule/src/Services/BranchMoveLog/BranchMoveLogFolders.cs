namespace Elledex.Module.Services.BranchMoveLog;

using Elledex.Extensions;

/// <summary>
/// Both folders are read; CentralFolder is null when no network log directory is configured.
/// </summary>
public interface IBranchMoveLogFolders
{
    string LocalFolder { get; }
    string? CentralFolder { get; }
}

/// <summary>
///     Resolves the Elledex log directories BranchMove writes to. Only the own
///     folders below %appdata%\Fischer Software\Elledex.Win\logs plus the known
///     Elledex network log directory (see FileExtensions.GetDeletedFilesFolder)
///     are touched - no other files in the application structure.
/// </summary>
public class BranchMoveLogFolders : IBranchMoveLogFolders
{
    public const string CentralSubFolder = "BranchMoveService";

    /// <summary>
    ///     Per-user log directory - directly writable (%appdata%).
    /// </summary>
    public string LocalFolder
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Pelnenix Software", "Elledex.Win", "logs");
        }
    }

    /// <summary>
    ///     Network log directory - may not be resolvable (UNC paths) or not exist
    ///     for every user. See FileExtensions.GetDeletedFilesFolder.
    /// </summary>
    public string? CentralFolder
    {
        get
        {
            var folder = FileExtensions.GetDeletedFilesFolder();
            // Returns null instead of a relative path when the base folder is empty.
            return string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder, CentralSubFolder);
        }
    }
}
