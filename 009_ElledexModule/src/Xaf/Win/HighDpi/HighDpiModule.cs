using System.Configuration;
using System.Runtime.InteropServices;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.ApplicationBuilder;
using DevExpress.ExpressApp.Win.ApplicationBuilder;

namespace Elledex.Xaf.Win.HighDpi;

/// <summary>
/// Makes the process per-monitor DPI aware (PerMonitorV2) when the App.config setting
/// "DPIAwarenessMode" asks for it, so that windows are drawn sharp on every monitor.
/// </summary>
public sealed class HighDpiModule : ModuleBase
{
    /// <summary>Key of the App.config appSettings entry.</summary>
    public const string DpiAwarenessModeSetting = "DPIAwarenessMode";

    private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);

    public HighDpiModule()
    {
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
    }

    public override void Setup(XafApplication application)
    {
        base.Setup(application);
        if (string.Equals(ConfigurationManager.AppSettings[DpiAwarenessModeSetting], "PerMonitorV2", StringComparison.OrdinalIgnoreCase))
        {
            TrySetPerMonitorV2();
        }
    }

    /// <summary>
    /// Switches the process to PerMonitorV2. False when the system does not support it (before
    /// Windows 10 1703, or not Windows) or the awareness was already fixed.
    /// </summary>
    public static bool TrySetPerMonitorV2()
    {
        try
        {
            return SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}

public static class HighDpiModuleBuilderExtensions
{
    /// <summary>
    /// Adds the HighDpiModule to the Windows Forms application.
    /// </summary>
    public static IModuleBuilder<IWinApplicationBuilder> AddHighDpi(this IModuleBuilder<IWinApplicationBuilder> builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Add<HighDpiModule>();
        return builder;
    }
}
