/*
 * A path counts as matching a configured folder after both are trimmed, made absolute and stripped
 * of trailing backslashes, so "C:\Import\" and "c:\import" match.
 */
using System;
using System.Linq;

namespace Elledex.Extensions
{
  /// <summary>
  /// Determines whether a directory is the import folder or one of the additional
  /// folders (separated by ';'), compared case-insensitively.
  /// </summary>
  public static class FileImportFolders
  {
    public static bool IsWatched(string? directory, string? importFolder, string? additionalFolders)
    {
      if (string.IsNullOrWhiteSpace(directory))
        return false;

      // A null import folder and blank ";"-separated entries, as in "a;;b", are dropped.
      var candidates = new[] { importFolder }
        .Concat((additionalFolders ?? string.Empty).Split(';'))
        .Where(x => !string.IsNullOrWhiteSpace(x));

      var normalized = Normalize(directory);
      return candidates.Any(x => string.Equals(normalized, Normalize(x), StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(string path)
    {
      try
      {
        return System.IO.Path.GetFullPath(path.Trim()).TrimEnd('\\');
      }
      catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is System.IO.PathTooLongException)
      {
        // Paths that GetFullPath rejects are compared only trimmed; only '\\' is stripped at the
        // end.
        return path.Trim().TrimEnd('\\');
      }
    }
  }
}
