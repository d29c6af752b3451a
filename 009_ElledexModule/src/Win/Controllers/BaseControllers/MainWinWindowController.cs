/*
 * Works only in the main window. While active, it hooks the Closed event of every view the
 * application creates and reports each close through the overridable OnViewClosed.
 */
using DevExpress.ExpressApp;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class MainWinWindowController : WinWindowControllerBase
{
    public MainWinWindowController()
    {
        TargetWindowType = WindowType.Main;
    }
    
    /// <summary>
    /// Null when there is no application or main window yet.
    /// </summary>
    protected Frame FrameMain => this.Application?.MainWindow;

    protected override void OnActivated()
    {
        base.OnActivated();
        if (Application != null)
            Application.ViewCreated += Application_ViewCreated;
    }
    protected override void OnDeactivated()
    {
        // Stops hooking new views. Views hooked earlier still report when they close.
        if (Application != null)
            Application.ViewCreated -= Application_ViewCreated;
        base.OnDeactivated();
    }

    private void Application_ViewCreated(object sender, ViewCreatedEventArgs e)
    {
        if (e.View != null)
            e.View.Closed += View_Closed;
    }

    /// <summary>
    /// The handler detaches itself first, so each view reports its close only once.
    /// </summary>
    private void View_Closed(object sender, EventArgs e)
    {
        ((View)sender).Closed -= View_Closed;
        OnViewClosed(sender, e);
    }

    /// <summary>
    /// Called after any view of the application (created while this controller is active) has
    /// closed; the sender is the closed view.
    /// </summary>
    protected virtual void OnViewClosed(object sender, EventArgs e)
    {
    }
}
