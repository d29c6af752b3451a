using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;


namespace Elledex.Module.Helpers {


    /// <summary>
    /// Admin-Auswahl der Ordner, die im Vorlagen-Such-Dialog angezeigt werden.
    ///
    /// Als Pipe-getrennte Liste relativer Pfade abgelegt,
    /// leer = alle Ordner sichtbar.
    ///
    /// Filter sind vorfahren (/1) oder nachfahren (/1/a) des Ordners - nicht genutzte 1/b wird
    /// nicht angezeigt (außer man filtert /1 oder /1/b).
    /// </summary>
    public static class TemplateFolderFilter {

        public const char Separator = '|';


        /// <summary>Ordner, die nie angezeigt oder durchsucht werden, auch wenn der Filter alles erlaubt.
        /// Geprüft wird der absolute Pfad.</summary>
        public static readonly string[] ExcludedFolders = ["\\E-Mail-Vorlagen", "\\Terminabrechnung", "\\Info-Dokumente", "\\Multi-Dokumente", "\\Events", "\\Importmodul", "\\Serienmail", "\\Seriendruck"];


        /// <summary>Filterbare, auswählbare Ordner (bis zu 2 Ebenen unter der Vorlagenordner-Wurzel).</summary>
        public const int SelectableDepth = 2;

        /// <summary>
        /// A substring match on any part of the path: "\Events" also excludes "\Events2" and any
        /// folder nested below a match.
        /// </summary>
        public static bool IsExcluded(string fullPath) => ExcludedFolders.Any(x => fullPath.Contains(x, StringComparison.CurrentCultureIgnoreCase));


        /// <summary>Ordner bis zu 2 Ebenen unter der Wurzel, als Pfade relativ zur Wurzel, sortiert.</summary>
        public static IReadOnlyList<string> GetSelectableFolders(string? rootFolder) {
            if (string.IsNullOrWhiteSpace(rootFolder)) return [];
            try {
                DirectoryInfo root = new(rootFolder);
                if (!root.Exists) return [];
                // MaxRecursionDepth counts levels below the first, so SelectableDepth 2 gives
                // depth 1.
                EnumerationOptions options = new() { RecurseSubdirectories = true, MaxRecursionDepth = SelectableDepth - 1, IgnoreInaccessible = true };
                return root.EnumerateDirectories("*", options)
                    .Where(di => !IsExcluded(di.FullName))
                    .Select(di => Path.GetRelativePath(root.FullName, di.FullName))
                    .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch (Exception ex) { ex.Save(); return []; }
        }


        public static IReadOnlyList<string> Parse(string? filter) {
            if (string.IsNullOrWhiteSpace(filter)) return [];
            // Leading and trailing backslashes are removed so "\1\a\" and "1\a" compare equal to
            // relative paths.
            return filter.Split(Separator, StringSplitOptions.RemoveEmptyEntries)
                         .Select(x => x.Trim().Trim('\\')).Where(x => x.Length > 0).ToList();
        }


        /// <summary>Ordner sichtbar, wenn einer der Filter auf ihm steht, oder einer seiner Vorfahren oder Nachfahren ist.</summary>
        public static bool IsFolderVisible(string? relativePath, IReadOnlyCollection<string> filters) {
            // The ancestor check keeps parent folders of a filter visible so the filtered folder
            // can be reached in the tree.
            if (filters.Count == 0 || IsRoot(relativePath)) return true;
            return filters.Any(f => IsSameOrBelow(relativePath!, f) || IsSameOrBelow(f, relativePath!));
        }


        /// <summary>Dateien eines Ordners sichtbar, wenn der Ordner ein Filter ist oder darunter liegt. Die Wurzel (relativePath null oder ".") ist immer sichtbar.</summary>
        public static bool AreFilesVisible(string? relativePath, IReadOnlyCollection<string> filters) {
            // Unlike folders, ancestors of a filter do not show their files.
            if (filters.Count == 0 || IsRoot(relativePath)) return true;
            return filters.Any(f => IsSameOrBelow(relativePath!, f));
        }


        private static bool IsRoot(string? relativePath) => string.IsNullOrEmpty(relativePath) || relativePath == ".";

        /// <summary>
        /// Appending the separator keeps "1" from matching "10\x".
        /// </summary>
        private static bool IsSameOrBelow(string path, string folder) => path.Equals(folder, StringComparison.CurrentCultureIgnoreCase) || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase);
    }
}
