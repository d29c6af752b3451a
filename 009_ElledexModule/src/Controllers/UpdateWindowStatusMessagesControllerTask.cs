/*
 * Shows in the status bar of a root task detail view who else has the task open, using names from
 * the task's pessimistic lock controller. The lock controller is looked up whenever the current
 * object changes. After every commit the status is refreshed with a flag that asks for freshly
 * read holder names. The status handler adds the names when there are any and clears the messages
 * otherwise.
 */
namespace Elledex.Module.Controllers;

using System;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Xpo;

using Elledex.Extensions;

using Elledex.Module.Controllers.BaseControllers;

using Mapi = Elledex.Mapi;
using Elledex.Module.BusinessObjects;

public class UpdateWindowStatusMessagesControllerTask : BusinessObjectDetailViewController<Task>
{
    private WindowTemplateController windowTemplateController;
    private TaskPessimisticLockController pessimisticLockController;
    /// <summary>
    /// This is true only during the status refresh triggered by a commit, so only that refresh
    /// passes force=true to the lock controller.
    /// </summary>
    private bool _forceUpdateLockerHolderNames;

    public UpdateWindowStatusMessagesControllerTask()
    {
        this.TargetViewNesting = DevExpress.ExpressApp.Nesting.Root;
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        this.windowTemplateController = Frame.GetController<WindowTemplateController>();
        if (this.windowTemplateController is not null)
        {
            this.windowTemplateController.CustomizeWindowStatusMessages += this.windowTemplateController_CustomizeWindowStatusMessages;
        }

        this.ObjectSpace.Committed += ObjectSpace_Committed;
    }

    protected override void OnDeactivated()
    {
        if (this.windowTemplateController is not null)
        {
            this.windowTemplateController.CustomizeWindowStatusMessages -= this.windowTemplateController_CustomizeWindowStatusMessages;
            this.windowTemplateController.UpdateWindowStatusMessage();
        }

        ObjectSpace.Committed -= ObjectSpace_Committed;
        base.OnDeactivated();
    }

    private void ObjectSpace_Committed(object sender, EventArgs e)
    {
        try
        {
            _forceUpdateLockerHolderNames = true;
            windowTemplateController?.UpdateWindowStatusMessage();
        }
        catch (Exception ex)
        {
            ex.Save();
        }
        finally
        {
            // Reset in finally so that later refreshes, including those after a failed update, go
            // back to the non-forced lookup.
            _forceUpdateLockerHolderNames = false;
        }
    }

    protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.DetailView view, CurrentObjectChangedEventArgs<Task> args)
    {
        base.OnCurrentObjectChanged(view, args);

        // The lock controller is fetched here rather than on activation. The status is refreshed
        // only when a lock controller exists in the frame.
        pessimisticLockController = Frame.GetController<TaskPessimisticLockController>();
        if (pessimisticLockController is not null)
        {
            windowTemplateController?.UpdateWindowStatusMessage();
        }
    }

    private void windowTemplateController_CustomizeWindowStatusMessages(object sender, CustomizeWindowStatusMessagesEventArgs e)
    {
        try
        {
            var lockerHolderNames = pessimisticLockController?.GetLockerHolderNamesExceptHolder(_forceUpdateLockerHolderNames);
            if (lockerHolderNames.IsNotEmptyOrWhiteSpace())
            {
                e.StatusMessages.Add("Geöffnet von: " + lockerHolderNames);
            }
            else
            {
                // With no other holder, all messages are cleared so no earlier holder line
                // remains. Errors here are ignored so the status update does not fail.
                e.StatusMessages.Clear();
            }
        }
        catch
        {
        }
    }
}
