/*
 * Records which signed-in user changed a task's deadline. While the controller is active it
 * listens to the object space's Committing event. When the current task's Deadline member is
 * marked modified, it looks that user up through the CurrentUserId criteria function and stores
 * them in DeadlineCompositor before the save completes.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

public class TaskDeadlineCompositorController : BusinessObjectViewController<Task>
{
    /// <summary>
    /// Hält beim Speichern fest, welcher angemeldete Benutzer die Frist des Vorgangs geändert hat.
    /// </summary>
    private void ObjectSpace_Committing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (CurrentObject == null) return;
        SecuredXPObjectSpace objectSpace = (SecuredXPObjectSpace) sender!;
        Task task = CurrentObject;
        // Relies on XPO's per-member change tracking, and only the current object is examined, not
        // other modified tasks in the object space.
        bool deadlineWasModified = task.ClassInfo.GetMember(nameof(Task.Deadline)).GetModified(task);
        // The criteria parsed below needs the CurrentUserId function to be registered; if it is
        // not, the deadline change is saved without setting a compositor.
        if (deadlineWasModified && CriteriaOperator.GetCustomFunction("CurrentUserId") != null)
        {
            task.DeadlineCompositor = (ApplicationUser?) objectSpace.FindObject<PermissionPolicyUser>(CriteriaOperator.Parse("[Oid] = CurrentUserId()"));
        }
    }

    public TaskDeadlineCompositorController()
    {
    }
    protected override void OnActivated()
    {
        base.OnActivated();
        ObjectSpace.Committing += ObjectSpace_Committing;
    }
    protected override void OnDeactivated()
    {
        ObjectSpace.Committing -= ObjectSpace_Committing;
        base.OnDeactivated();
    }
}
