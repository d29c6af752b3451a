/*
 * Hides the New action while a TaskEntry view is active and lifts that restriction again on
 * deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers.HideControllers;
public class TaskEntryNewHideController : BusinessObjectViewController<TaskEntry>
{
    public TaskEntryNewHideController()
    {
    }
    protected override void OnActivated()
    {
        base.OnActivated();
        string controllerActive = "TaskEntryNewHideController.Active";
        // Deactivation removes the entry under the same key string, so both literals must match or
        // the New action stays hidden.
        Frame.GetController<NewObjectViewController>()?.NewObjectAction?.Active?.SetItemValue(controllerActive, false);


    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }
    protected override void OnDeactivated()
    {
        Frame.GetController<NewObjectViewController>()?.NewObjectAction?.Active?.RemoveItem("TaskEntryNewHideController.Active");
        base.OnDeactivated();
    }
}
