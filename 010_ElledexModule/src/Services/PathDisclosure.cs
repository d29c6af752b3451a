/*
 * Hides paths containing '$' from users without an administrative role. Either a bare path is
 * replaced, or such paths are found inside free text and replaced with a fixed hint that can keep
 * the file name.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Elledex.Module.Services;

public static partial class PathDisclosure
{
    public const string Hint = "(Pfad nur für Administratoren sichtbar)";

    /// <summary>
    /// The pattern matches a UNC or drive-letter path, then extends over spaces up to a quote,
    /// angle bracket, pipe or line break.
    /// </summary>
    [GeneratedRegex(@"(?:\\\\|[A-Za-z]:\\)[^'""<>|\r\n]*")]
    private static partial Regex PathPattern();

    public static bool CanSeePaths(this XafApplication application)
        => application?.CurrentUser is BusinessObjects.MasterData.ApplicationUser user
            && user.Roles.Any(x => x.IsAdministrative);

    public static bool IsHidden(string path)
        => path != null && path.Contains('$');

    public static string MaskRootPath(string path, bool canSeePaths)
        => !canSeePaths && IsHidden(path) ? Hint : path;

    public static string MaskFilePath(string path, bool canSeePaths)
        => !canSeePaths && IsHidden(path) ? $"{System.IO.Path.GetFileName(path)} {Hint}".TrimStart() : path;

    /// <summary>
    /// Known paths are replaced longest first, so a shorter path that is a prefix of a longer one
    /// cannot split it. The pattern then catches any paths that were not listed.
    /// </summary>
    public static string MaskText(string text, bool canSeePaths, IEnumerable<string> knownPaths = null)
    {
        if (canSeePaths || text.IsEmptyOrWhiteSpace())
            return text;
        foreach (var known in (knownPaths ?? Array.Empty<string>()).Where(x => x.IsNotEmptyOrWhiteSpace() && IsHidden(x)).OrderByDescending(x => x.Length))
            text = Regex.Replace(text, Regex.Escape(known), _ => MaskPath(known), RegexOptions.IgnoreCase);
        return PathPattern().Replace(text, match => IsHidden(match.Value) ? MaskPath(match.Value) : match.Value);
    }

    /// <summary>
    /// A final segment containing a dot counts as a file name and is kept. For example,
    /// \\srv\d$\docs\a.pdf becomes "a.pdf" plus the hint, while a folder becomes the hint alone.
    /// </summary>
    private static string MaskPath(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        return name.IsNotEmptyOrWhiteSpace() && name.Contains('.')
            ? MaskFilePath(path, false)
            : Hint;
    }
}
