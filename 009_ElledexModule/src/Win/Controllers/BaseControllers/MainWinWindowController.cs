using DevExpress.ExpressApp;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Elledex.Module.Win.Controllers.BaseControllers;

/// <summary>
/// Base for controllers that only run in the application's main window.
/// </summary>
public abstract class MainWinWindowController : WinWindowControllerBase
{
    public MainWinWindowController()
    {
        TargetWindowType = WindowType.Main;
    }
    
    /// <summary>
    /// Null while the application or its main window is not yet available.
    /// </summary>
    protected Frame FrameMain => this.Application?.MainWindow;

    protected override void OnActivated()
    {
        base.OnActivated();
    }
    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }
}
