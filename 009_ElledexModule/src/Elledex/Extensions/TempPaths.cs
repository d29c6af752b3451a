using System;
using System.IO;
using System.Linq;

namespace Elledex.Extensions;

/// <summary>
/// Checks on folders below the OS temp directory, so clean-up code never deletes anything outside
/// of it (nor the temp directory itself).
/// </summary>
internal static class TempPaths
{
    /// <summary>The temp directory, full path without trailing separator.</summary>
    private static string TempRoot => Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>True when the folder lies below the temp directory; the temp directory itself does not count.</summary>
    public static bool IsSubdirectoryOfTemp(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        string full;
        try
        {
            full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return false;
        }
        var root = TempRoot;
        return full.Length > root.Length + 1
            && full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the folder lies below the temp directory, exists and holds no files or folders.</summary>
    public static bool IsEmptySubdirectoryOfTemp(string? directory)
        => IsSubdirectoryOfTemp(directory)
           && Directory.Exists(directory)
           && !Directory.EnumerateFileSystemEntries(directory!).Any();
}
