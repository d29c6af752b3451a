/*
 * Adds an Enter plus Control action to root Task list views that opens a separate detail view for
 * each selected task when several are selected. The lifecycle overrides only call their base
 * methods.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System.Windows.Forms;

namespace Elledex.Module.Controllers;

public class TaskOpenMultipleController : BusinessObjectListViewController<Task>
{
    SimpleAction OpenMarkedTask;

    public TaskOpenMultipleController()
    {
        // Root nesting keeps the action out of Task lists embedded in other views.
        base.TargetViewNesting = Nesting.Root;
        // RequireMultipleObjects leaves the action disabled unless two or more tasks are selected.
        OpenMarkedTask = new (this, GetType().Name + ".OpenMarkedTask", DevExpress.Persistent.Base.PredefinedCategory.Edit) { Caption = "Öffnen", ImageName = "Open", SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects  };
        OpenMarkedTask.Shortcut = Keys.Enter.ToString() + " + " + Keys.Control.ToString();
        OpenMarkedTask.Execute += OpenMarkedTasks_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    private void OpenMarkedTasks_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Each selected task gets its own OpenDetailView call, in selection order.
        foreach (Task item in SelectedObjects)
        {
            Application.OpenDetailView(item);
        }
    }
}
