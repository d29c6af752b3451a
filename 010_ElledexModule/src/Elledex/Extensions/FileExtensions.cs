/*
 * Extension helpers for file paths and folders. StripSigns cleans the file name and the directory
 * part separately and then tidies separators and repeated characters. CheckLenDocName runs
 * StripSigns and then shortens the name. CheckFileExists appends or raises a "(n)" suffix until
 * the path is free. CopyToElledex copies a directory tree in parallel; one failure bag, one
 * counter and one source list are threaded through every recursive call. The static
 * ReplaceSpacesInDocPath switch is read only by CheckReplaceSpacesInDocPath. Most members at the
 * end are thin wrappers over System.IO and the VisualBasic FileSystem.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Notifications;
using DevExpress.Persistent.Base.General;
using DevExpress.XtraReports.UI;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Xml.Linq;
using System.IO;
using FileSystem = Microsoft.VisualBasic.FileIO.FileSystem;
using Elledex.Module.Helpers;
using Path = System.IO.Path;
using System.Text.RegularExpressions;
using System.Security;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Elledex.Extensions;

public static class FileExtensions
{
  /// <summary>
  /// Number of characters CheckLenDocName keeps free below its length limit, both in the trigger
  /// test and in the allowed name length.
  /// </summary>
  private const int IndexReserve = 5;

  /// <summary>
  /// Process-wide switch read by CheckReplaceSpacesInDocPath; while false, spaces in paths are
  /// kept.
  /// </summary>
  internal static bool ReplaceSpacesInDocPath;

  public static string ReplaceInvalidFileNameChars(this string fileName)
  {
    if (fileName.IsEmpty())
      return fileName;
    // Every invalid character becomes a split point, so each one turns into "-"; "a<>b" gives
    // "a--b" because the empty piece between the two characters is kept.
    return string.Join("-", fileName.Split(Path.GetInvalidFileNameChars()));
  }

  public static string ReplaceInvalidDirectoryNameChars(this string filePath)
  {
    if (filePath.IsEmpty())
      return filePath;
    // Separators are never replaced, and ':' is left alone in the first two characters so a drive
    // prefix survives: "C:\a:b" becomes "C:\a-b". The Length > 1 check keeps Substring(0, 2) in
    // range.
    foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
    {
      if (invalidFileNameChar.EqualsNone(':', '\\', '/'))
        filePath = filePath.Replace(invalidFileNameChar, '-');
      else if (invalidFileNameChar == ':' && filePath.Length > 1)
        filePath = filePath.Substring(0, 2) + filePath.Substring(2).Replace(invalidFileNameChar, '-');
    }
    return filePath;
  }

  public static string StripSigns(this string filePath)
  {
    try
    {
      if (filePath.IsEmpty())
        return "";
      // Name and directory are cleaned by different rules; if either part is empty, the other is
      // returned alone. The extra ':' replacement also covers platforms whose invalid-name set
      // lacks ':'.
      string fileName = FileExtensions.ReplaceInvalidFileNameChars(Path.GetFileName(filePath));
      string directoryName = FileExtensions.ReplaceInvalidDirectoryNameChars(Path.GetDirectoryName(filePath));
      filePath = fileName.IsEmpty() ? directoryName : (directoryName.IsEmpty() ? fileName : Path.Combine(directoryName, fileName.Replace(":", "-")));
      // No "/" is replaced: after the split above it can only be the separator Path joined the
      // parts with (on Mono with MONO_IOMAP); on Windows none is left.
      filePath = filePath.ReplaceAll(new string[8] { "#", ";", "\"", "|", "*", "<", ">", "?" }, "-");
      // Single pass: three spaces become two, and four become two.
      filePath = filePath.Replace("  ", " ");
      // A UNC prefix keeps its two leading backslashes ("\\srv\\x" ends as "\srv\x" plus the
      // prepended "\"); any other doubled backslash becomes one.
      if (filePath.StartsWith("\\\\"))
        filePath = "\\" + filePath.Replace("\\\\", "\\");
      else
        filePath = filePath.Replace("\\\\", "\\");
      // Each Replace is one pass over the text, so "a____b" becomes "a__b" and "a----b" becomes
      // "a--b".
      filePath = filePath.Replace("__", "_");
      filePath = filePath.Replace("___", "_");
      filePath = filePath.Replace("--", "-");
      filePath = filePath.Trim();
    }
    catch (Exception ex)
    {
      // The path is logged as it stood when the exception occurred, and that partly cleaned value
      // is returned.
      ex.Save("DocPath: " + filePath);
    }
    return filePath;
  }

  public static string CheckFileExists(this string filePath)
  {
    return CheckFileExists(filePath, File.Exists);
  }

  /// <summary>
  /// Keeps renaming while the predicate reports the path as taken. If "a.txt" exists, the next try
  /// is "a(1).txt"; if that exists too, the regex finds baseName "a" and index 1, giving
  /// "a(2).txt". An index too large for int parses as 0 and yields "(1)".
  /// </summary>
  public static string CheckFileExists(this string filePath, Func<string, bool> fileExists)
  {
    string text = Path.GetFileName(filePath);
    while (fileExists(filePath))
    {
      try
      {
        Match match = Regex.Match(Path.GetFileNameWithoutExtension(filePath), "^(?'baseName'.*)\\((?'index'\\d+)\\)$");
        if (match.Success)
        {
          int.TryParse(match.Groups["index"].Value, out var index);
          text = $"{match.Groups["baseName"].Value}({index + 1}){Path.GetExtension(filePath)}";
          filePath = Path.Combine(Path.GetDirectoryName(filePath), text);
        }
        else
        {
          text = $"{Path.GetFileNameWithoutExtension(filePath)}(1){Path.GetExtension(filePath)}";
          filePath = Path.Combine(Path.GetDirectoryName(filePath), text);
        }
      }
      catch (Exception ex)
      {
        // On any exception, "(1)" is appended to the current name without extension, and the loop
        // tests again.
        text = $"{Path.GetFileNameWithoutExtension(filePath)}(1){Path.GetExtension(filePath)}";
        filePath = Path.Combine(Path.GetDirectoryName(filePath), text);
        ex.Save();
      }
    }
    return filePath;
  }

  public static string CheckLenDocName(this string filePath)
  {
    // 256 is the default limit; extensions matched by ContainsAny against ".xls"/".xlt" get 209.
    // The extension is read before StripSigns runs.
    int maxLength = 256;
    string extension = Path.GetExtension(filePath);
    if (extension.ContainsAny(StringComparison.CurrentCultureIgnoreCase, ".xls", ".xlt"))
      maxLength = 209;
    filePath = filePath.StripSigns();
    if (filePath.Length >= maxLength - IndexReserve)
    {
      string directoryName = Path.GetDirectoryName(filePath);
      string fileName = Path.GetFileNameWithoutExtension(filePath);
      // The 2 and IndexReserve are subtracted on top of the directory and extension lengths. With
      // a 200-character directory and ".pdf": 256-2-200-4-5 = 45 name characters, for a
      // 250-character result. The trigger test guarantees the name is longer than this, so
      // Substring stays in range.
      int maxNameLength = maxLength - 2 - directoryName.Length - extension.Length - IndexReserve;
      if (maxNameLength < 1)
        throw new UserFriendlyException("Der Ordnerpfad ist zu lang! Diese Aktion wird nun abgebrochen. Bitte kürzen Sie Ihre Index-Felder oder wenden sich an Ihren Administrator.");
      fileName = fileName.Substring(0, maxNameLength);
      return Path.Combine(directoryName, fileName + extension);
    }
    return filePath;
  }

  public static string GetTempFileNameInDirectory(string fileName)
  {
    // A fresh random subfolder of the temp path, with the dot removed from the random name. An
    // empty fileName returns the folder itself.
    string text = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName().Replace(".", ""));
    Directory.CreateDirectory(text);
    if (fileName.IsNullOrEmpty())
      return text;
    return Path.Combine(text, fileName).CheckFileExists();
  }

  public static string GetTempMsgFileName(this string fileName)
  {
    return fileName.GetTempFileName("msg");
  }

  public static string GetTempFileName(this string fileName, string extension)
  {
    string text = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName().Replace(".", ""));
    Directory.CreateDirectory(text);
    // An empty name becomes "Email". The whole combined path is trimmed to 246 characters before
    // ChangeExtension swaps the last extension, so "Report.v2" ends as "Report.msg".
    return Path.ChangeExtension(Path.Combine(text, fileName.IfEmpty("Email").ReplaceInvalidFileNameChars()).TrimToMaxLength(246), extension);
  }

  public static string CheckReplaceSpacesInDocPath(this string path)
  {
    if (path.IsNotEmpty())
      path = path.Replace("/", "\\");
    // Whitespace around any backslash is removed, so "a / b" becomes "a\b" once slashes have been
    // turned into backslashes.
    path = Regex.Replace(path, "\\s*\\\\\\s*", "\\");
    // Runs of spaces are collapsed, then turned into underscores: "a  b" becomes "a_b".
    if (path.IsNotEmpty() && FileExtensions.ReplaceSpacesInDocPath)
      return path.Replace("   ", " ").Replace("  ", " ").Replace(" ", "_")
          .Replace("____", "_")
          .Replace("___", "_")
          .Replace("__", "_");
    return path;
  }

  public static DirectoryInfo GetTempFolderFromFilePath(this FileInfo fi)
  {
    // Full name, size and last write time form the key. An unchanged file always maps to the same
    // hashed folder; a change in size or time gives a new one. Create does nothing if the folder
    // already exists.
    string input = fi.FullName + fi.Length + fi.LastWriteTime;
    DirectoryInfo directoryInfo = new DirectoryInfo(Path.Combine(Path.GetTempPath(), input.GetSHA1Hash().ReplaceInvalidFileNameChars()));
    directoryInfo.Create();
    return directoryInfo;
  }

  /// <summary>
  /// The bag and the StrongBox counter let every parallel, recursive call record failures and count
  /// copies through one shared state. Sorting both arrays case-insensitively gives a stable order
  /// despite the parallel work.
  /// </summary>
  public static CopyResult CopyToElledex(this DirectoryInfo sourceDirectory, DirectoryInfo targetDirectory, FileExtensions.OverwriteOption overwriteOption)
  {
    ConcurrentBag<CopyFailure> failures = new ConcurrentBag<CopyFailure>();
    StrongBox<int> copied = new StrongBox<int>(0);
    ConcurrentBag<string> sourceFiles = new ConcurrentBag<string>();
    CopyToElledexCore(sourceDirectory, sourceDirectory.FullName, targetDirectory, overwriteOption, failures, copied, sourceFiles);
    return new CopyResult(copied.Value, failures.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToArray())
    {
      SourceFiles = sourceFiles.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray()
    };
  }

  /// <summary>
  /// Only these exception types are turned into CopyFailure entries; any other exception escapes
  /// Parallel.ForEach wrapped in an AggregateException.
  /// </summary>
  private static bool IsCopyError(Exception ex)
  {
    return ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is ArgumentException || ex is SecurityException;
  }

  private static void CopyToElledexCore(DirectoryInfo sourceDirectory, string sourceRootFullName, DirectoryInfo targetDirectory, FileExtensions.OverwriteOption overwriteOption, ConcurrentBag<CopyFailure> failures, StrongBox<int> copied, ConcurrentBag<string> sourceFiles)
  {
    // The overwrite flag is taken from the caller's option before a new target switches the filter
    // to Always. A new target is empty, so nothing collides, and the recursion passes Always down
    // to its subfolders.
    bool overwrite = overwriteOption != FileExtensions.OverwriteOption.None;
    if (!targetDirectory.Exists)
    {
      targetDirectory.Create();
      overwriteOption = FileExtensions.OverwriteOption.Always;
    }
    // Files for which HasFlags holds for System/Hidden, and files whose names start with "~$", are
    // skipped. Every remaining file is listed in sourceFiles, even if the filter below does not
    // copy it.
    List<FileInfo> list = sourceDirectory.EnumerateFiles().Where((FileInfo x) => !x.Attributes.HasFlags(FileAttributes.System, FileAttributes.Hidden) && !x.Name.StartsWith("~$")).ToList();
    foreach (FileInfo item in list)
      sourceFiles.Add(Path.GetRelativePath(sourceRootFullName, item.FullName));
    IEnumerable<FileInfo> source = list;
    switch (overwriteOption)
    {
      // Each filter compares the source file with the same-named target file. A missing target
      // yields the default value, so under IfDateNotEqual the file is copied. Always applies no
      // filter, and None copies only files absent from the target.
      case FileExtensions.OverwriteOption.IfDateNotEqual:
        source = source.Where((FileInfo x) => x.LastWriteTime != targetDirectory.EnumerateFiles(x.Name).Select((FileInfo y) => y.LastWriteTime, true).FirstOrDefault());
        break;
      case FileExtensions.OverwriteOption.IfSizeNotEqual:
        source = source.Where((FileInfo x) => x.Length != targetDirectory.EnumerateFiles(x.Name).Select((FileInfo y) => y.Length, true).FirstOrDefault());
        break;
      case FileExtensions.OverwriteOption.IfDateOrSizeNotEqual:
        source = source.Where((FileInfo x) => !targetDirectory.EnumerateFiles(x.Name).Where((FileInfo y) => x.LastWriteTime == y.LastWriteTime && x.Length == y.Length).Any());
        break;
      case FileExtensions.OverwriteOption.None:
        source = source.Where((FileInfo x) => !targetDirectory.EnumerateFiles(x.Name).Any());
        break;
    }
    // Every read-only file already in the target is reset to Normal, so an overwriting CopyTo is
    // not refused. Failures here are ignored.
    Parallel.ForEach(targetDirectory.EnumerateFiles().Where((FileInfo x) => x.Attributes.HasFlags(FileAttributes.ReadOnly)), delegate (FileInfo x)
    {
      try
      {
        x.Attributes = FileAttributes.Normal;
      }
      catch (Exception)
      {
      }
    });
    try
    {
      Parallel.ForEach(source, delegate (FileInfo x)
      {
        try
        {
          x.CopyTo(Path.Combine(targetDirectory.FullName, x.Name), overwrite);
          Interlocked.Increment(ref copied.Value);
        }
        catch (Exception ex) when (FileExtensions.IsCopyError(ex))
        {
          failures.Add(new CopyFailure(x.FullName, ex));
        }
      });
    }
    finally
    {
      // Runs in finally, so subfolders are still copied when the file loop throws. Failures of a
      // nested Parallel.ForEach arrive as AggregateException and are recorded against the
      // subfolder.
      Parallel.ForEach(sourceDirectory.EnumerateDirectories(), delegate (DirectoryInfo x)
      {
        try
        {
          FileExtensions.CopyToElledexCore(x, sourceRootFullName, new DirectoryInfo(Path.Combine(targetDirectory.FullName, x.Name)), overwriteOption, failures, copied, sourceFiles);
        }
        catch (Exception ex2) when (FileExtensions.IsCopyError(ex2) || ex2 is AggregateException)
        {
          failures.Add(new CopyFailure(x.FullName, ex2));
        }
      });
    }
  }

  /// <summary>
  /// Returns all subfolders recursively, sorted by FullName. A folder whose path contains any
  /// filter string is dropped together with its subtree; a single blank filter disables filtering.
  /// A folder whose recursion throws is removed rather than aborting the walk.
  /// </summary>
  public static IEnumerable<DirectoryInfo> EnumerateDirectoriesSave(this DirectoryInfo rootFolder, params string[] filterFolders)
  {
    if (!rootFolder.Exists)
      return Enumerable.Empty<DirectoryInfo>();
    IEnumerable<string> enumerable = Directory.EnumerateDirectories(rootFolder.FullName);
    IEnumerable<DirectoryInfo> dirs = enumerable.Select((string x) => new DirectoryInfo(x), true);
    enumerable.ForEach(delegate (string x)
    {
      if ((filterFolders.Length == 1 && filterFolders[0].IsEmptyOrWhiteSpace()) | !x.ContainsAny(filterFolders))
        try
        {
          DirectoryInfo subFolder = new DirectoryInfo(x);
          dirs = ((dirs != null) ? dirs.Concat(EnumerateDirectoriesSave(subFolder, filterFolders)) : EnumerateDirectoriesSave(subFolder, filterFolders));
        }
        catch (UnauthorizedAccessException)
        {
          dirs = dirs.RemoveWhere((DirectoryInfo y) => x == y.FullName);
        }
        catch (Exception)
        {
          dirs = dirs.RemoveWhere((DirectoryInfo y) => x == y.FullName);
        }
      else
        dirs = dirs.RemoveWhere((DirectoryInfo y) => x == y.FullName);
    });
    return from x in dirs
           orderby x.FullName
           select x;
  }

  public static void CopyFile(string sourceFilePath, string destinationFilePath)
  {
    // Identical strings (ordinal) make this a no-op. File.Copy is called without overwrite, so an
    // existing destination throws.
    if (sourceFilePath == destinationFilePath)
      return;
    Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath));
    File.Copy(sourceFilePath, destinationFilePath);
  }

  public static void MoveFile(string sourceFilePath, string destinationFilePath)
  {
    if (!(sourceFilePath == destinationFilePath))
    {
      // Copy first; if it throws, the source is never deleted.
      CopyFile(sourceFilePath, destinationFilePath);
      DeleteFileOrLog(sourceFilePath);
    }
  }

  public static void DeleteFileOrLog(this string filePath)
  {
    try
    {
      // Failures are swallowed: the path is appended to DeletedFiles.txt in the log folder. If
      // GetDeletedFilesFolder returns empty, Path.Combine leaves a relative "DeletedFiles.txt".
      File.Delete(filePath);
    }
    catch
    {
      try
      {
        File.AppendAllLines(Path.Combine(GetDeletedFilesFolder(), "DeletedFiles.txt"), [filePath]);
      }
      catch
      {
      }
    }
  }

  public static string GetDeletedFilesFolder()
  {
    try
    {
      // The folder of the tracer log file, with ".log" ensured on its name; any exception or a
      // null directory gives an empty string.
      return Path.GetDirectoryName(DevExpress.Persistent.Base.Tracing.LogName.EnsureEndsWith(".log")) ?? string.Empty;
    }
    catch
    {
      return string.Empty;
    }
  }

  public static bool IsExtensionAny(this FileInfo obj, params string[] extensions)
  {
    if (obj.Extension.IsEmpty() || extensions.IsNull())
      return false;
    // Entries get a leading dot, so "pdf" and ".pdf" both match "a.PDF" (current culture, ignoring
    // case). A file without an extension, or a null array, gives false.
    return obj.Extension.EqualsAny(StringComparison.CurrentCultureIgnoreCase, extensions.Select((x) => x.EnsureStartsWith("."), true).ToArray());
  }

  public static bool IsExtensionAny(this string filePath, params string[] extensions)
  {
    return new FileInfo(filePath).IsExtensionAny(extensions);
  }

  /// <summary>
  /// Thin pass-throughs to System.IO.Path.
  /// </summary>
  public static string GetExtension(string path) => Path.GetExtension(path);

  public static string GetFileName(string path) => Path.GetFileName(path);

  public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);

  public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);

  public static string Combine(string a, string b) => Path.Combine(a, b);

  public static string ChangeExtension(string path, string ext) => Path.ChangeExtension(path, ext);

  /// <summary>Creates the directory (and any missing parents). Equivalent to Directory.CreateDirectory.</summary>
  public static void EnsureDirectory(string path) => Directory.CreateDirectory(path);

  /// <summary>Equivalent to Directory.EnumerateDirectories.</summary>
  public static IEnumerable<string> EnumerateDirectories(string path) => Directory.EnumerateDirectories(path);

  /// <summary>Equivalent to File.GetLastWriteTime.</summary>
  public static DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(path);

  /// <summary>Moves a file. Equivalent to File.Move.</summary>
  public static void Move(string src, string dst) => File.Move(src, dst);

  /// <summary>Copies a file. Equivalent to File.Copy.</summary>
  public static void Copy(string src, string dst) => File.Copy(src, dst);

  /// <summary>Deletes a file. Equivalent to File.Delete.</summary>
  public static void Delete(string src) => File.Delete(src);

  /// <summary>Equivalent to File.Exists.</summary>
  public static bool Exists(string path) => File.Exists(path);

  /// <summary>Equivalent to File.AppendAllLines.</summary>
  public static void AppendAllLines(string path, IEnumerable<string> lines) => File.AppendAllLines(path, lines);

  /// <summary>Creates a FileInfo instance. Equivalent to "new FileInfo(path)".</summary>
  public static FileInfo CreateFileInfo(string path) => new(path);

  /// <summary>Creates a DirectoryInfo instance. Equivalent to "new DirectoryInfo(path)".</summary>
  public static DirectoryInfo CreateDirectoryInfo(string path) => new(path);

  /// <summary>Copies a file via Microsoft.VisualBasic.FileIO.FileSystem.CopyFile.</summary>
  public static void CopyFileVB(string src, string dst) => FileSystem.CopyFile(src, dst);

  /// <summary>Moves a file via Microsoft.VisualBasic.FileIO.FileSystem.MoveFile.</summary>
  public static void MoveFileVB(string src, string dst) => FileSystem.MoveFile(src, dst);

  /// <summary>
  /// Only None turns off overwriting in CopyTo; every other value overwrites whatever passes its
  /// filter.
  /// </summary>
  public enum OverwriteOption
  {
    None,
    Always,
    IfDateNotEqual,
    IfSizeNotEqual,
    IfDateOrSizeNotEqual
  }
}
