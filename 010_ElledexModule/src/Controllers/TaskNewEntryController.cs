/*
 * Binds TaskEntryNewControllerBase to task detail views; the lifecycle overrides only call the
 * base class, which holds all new-entry behavior.
 */
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;

namespace Elledex.Module.Controllers;

public class TaskNewEntryController : BaseControllers.TaskEntryNewControllerBase<DetailView, Task>
{
    public TaskNewEntryController() : base()
    {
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
}
