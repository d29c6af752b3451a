// Stand-in for XAF framework settings (DevExpress.ExpressApp) added by helper r4: only the members Elledex uses.
namespace DevExpress.ExpressApp
{
    /// <summary>Which framework version's default behaviour the application follows.</summary>
    public enum FrameworkSettingsCompatibilityMode
    {
        Latest
    }

    /// <summary>Application-wide framework settings, set once at startup.</summary>
    public static partial class FrameworkSettings
    {
        public static FrameworkSettingsCompatibilityMode DefaultSettingsCompatibilityMode { get; set; } = FrameworkSettingsCompatibilityMode.Latest;
    }
}
