/*
 * Base for Windows window controllers. It provides a cancellation token tied to activation, a UI
 * synchronization context for posting work, typed access to the WinApplication and WinWindow, and
 * tracking of whether the window closed because its MDI parent closed. The closing hooks are
 * attached in stages. OnWindowChanging subscribes to TemplateChanged, and the first template
 * change then subscribes Closing and Closed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract class WinWindowControllerBase : WindowController
{
    private readonly SynchronizationContext _synchronizationContext;
    private CancellationTokenSource _cts;

    public WinWindowControllerBase()
    {
        // Captured in the constructor, so RunInUIThread posts to the context of the thread that
        // built the controller.
        _synchronizationContext = AsyncOperationManager.SynchronizationContext;
    }

    /// <inheritdoc />
    protected override void OnActivated()
    {
        base.OnActivated();

        // A fresh token source for each activation. Deactivation cancels and disposes it.
        _cts = new CancellationTokenSource();
    }

    /// <inheritdoc />
    protected override void OnDeactivated()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        base.OnDeactivated();
    }

    /// <inheritdoc />
    protected override void OnWindowChanging(DevExpress.ExpressApp.Window window)
    {
        base.OnWindowChanging(window);

        // Closing and Closed are hooked only after the template changes, in
        // OnWindowTemplateChanged.
        window.TemplateChanged += OnWindowTemplateChanged;
    }

    protected virtual void OnWindowClosing(object sender, CancelEventArgs e)
    {
        if (!IsMdiFormClosing)
        {
            // Latches true once a close comes from MDI parent closing and never resets. The cast
            // expects FormClosingEventArgs.
            IsMdiFormClosing = ((FormClosingEventArgs)e).CloseReason == CloseReason.MdiFormClosing;
        }
    }

    protected virtual void OnWindowClosed(object sender, EventArgs e)
    {
        ((WinWindow)sender).Closing -= OnWindowClosing;
        ((WinWindow)sender).Closed -= OnWindowClosed;
    }

    protected virtual void OnWindowTemplateChanged(object sender, EventArgs e)
    {
        // Detaches itself, so the close handlers are attached once for each subscription made in
        // OnWindowChanging.
        Window.TemplateChanged -= OnWindowTemplateChanged;
        Window.Closing += OnWindowClosing;
        Window.Closed += OnWindowClosed;
    }

    /// <summary>
    /// Returns CancellationToken.None while the controller is not active.
    /// </summary>
    protected CancellationToken CancellationToken => _cts?.Token ?? CancellationToken.None;

    public bool IsMdiFormClosing { get; private set; }

    public SynchronizationContext SynchronizationContext => _synchronizationContext;

    public WinApplication WinApplication => (WinApplication)Application;

    public new WinWindow Window => (WinWindow)base.Window;

    public ReadOnlyCollection<WinWindow> Windows => WinApplication?.ShowViewStrategy.Windows;

    /// <summary>
    /// Also true when the controller is not active, because there is no token source then.
    /// </summary>
    protected bool IsCancellationRequestedOrNotActive => _cts?.IsCancellationRequested ?? true;

    public void RunInUIThread(Action action)
    {
        _synchronizationContext.Post(o => action(), this);
    }
}
