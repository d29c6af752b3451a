/*
 * Refreshes a Task detail view the next time the main window is activated after a refresh was
 * requested. On activation the controller subscribes to the Activated event of the main window's
 * WinForms form. RequestRefresh only sets a flag. The activation handler consumes the flag and
 * runs the frame's refresh action once.
 */
using System.Windows.Forms;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.BugFixes;

public class TaskDetailViewRefreshController : BusinessObjectDetailViewController<Task>
{
    private Form? mainForm;
    private bool pendingRefresh;

    protected override void OnActivated()
    {
        base.OnActivated();

        // If the main window's template is not a Form, no handler is attached and requested
        // refreshes never run.
        mainForm = Application.GetMainWindow()?.Template as Form;
        if (mainForm is null)
        {
            return;
        }

        mainForm.Activated += MainForm_Activated;
    }

    public void RequestRefresh() => pendingRefresh = true;

    private void MainForm_Activated(object? sender, EventArgs e)
    {
        if (!pendingRefresh)
        {
            return;
        }

        // The flag is cleared before refreshing, so several activations after one request refresh
        // only once.
        pendingRefresh = false;

        // Nothing happens if the frame has no RefreshController or action.
        Frame.GetController<RefreshController>()?.RefreshAction?.DoExecute();
    }

    protected override void OnDeactivated()
    {
        if (mainForm is not null)
        {
            mainForm.Activated -= MainForm_Activated;
            mainForm = null;
        }

        base.OnDeactivated();
    }
}
