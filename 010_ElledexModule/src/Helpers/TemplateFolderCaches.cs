using Elledex.Module.BusinessObjects.Config;


namespace Elledex.Module.Helpers {


    /// <summary>Gemeinsame Lesung pro Ordner. MailMerge ist der Unterordner "Seriendruck" des Vorlagenordners.</summary>
    public static class TemplateFolderCaches {
        /// <summary>
        /// Both caches read GlobalConfig only when a load starts, so a changed template folder
        /// takes effect on the next load.
        /// </summary>
        public static TemplateFolderCache Documents { get; } = new(() => GlobalConfig.Instance.TemplateFolder, "*.*", isExcluded: TemplateFolderFilter.IsExcluded);
        /// <summary>
        /// This root is itself in ExcludedFolders, so it passes no exclusion filter, and Documents
        /// skips it.
        /// </summary>
        public static TemplateFolderCache MailMerge { get; } = new(() => Path.Combine(GlobalConfig.Instance.TemplateFolder, "Seriendruck"), "*.dot*");
    }
}
