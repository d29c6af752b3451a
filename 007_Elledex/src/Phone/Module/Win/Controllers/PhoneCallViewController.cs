/*
 * Adds call handling to PhoneCall views: contact buttons are rebuilt whenever the current call
 * changes, and dialing from within a task first records an outgoing phone-call entry on that task.
 * An action assigns the call's contact from the task or contact shown in the master frame, then
 * opens or assigns a task through a conflict check.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using System;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Phone.Module.Win.Controllers;

public class PhoneCallViewController : CallControllerBaseWin<ObjectView, PhoneCall>
{
    public PhoneCallViewController()
    {
        this.AddOrOpenToTask = new DevExpress.ExpressApp.Actions.SimpleAction(this, this.GetActionID(nameof(this.AddOrOpenToTask)), DevExpress.Persistent.Base.PredefinedCategory.ObjectsCreation);
        this.AddOrOpenToTask.Caption = "Vorgang öffnen / zuordnen";
        this.AddOrOpenToTask.ImageName = "BO_Task";
        // The action is enabled only when exactly one call is selected.
        this.AddOrOpenToTask.SelectionDependencyType = DevExpress.ExpressApp.Actions.SelectionDependencyType.RequireSingleObject;
        this.AddOrOpenToTask.Execute += AddToTask_Execute;
    }
    private DevExpress.ExpressApp.Actions.SimpleAction AddOrOpenToTask;

    protected override void OnActivated()
    {
        base.OnActivated();
        // Removing before adding keeps the handler attached once, even though the constructor
        // already subscribed it.
        this.AddOrOpenToTask.Execute -= AddToTask_Execute;
        this.AddOrOpenToTask.Execute += AddToTask_Execute;
    }


    protected override void OnDeactivated()
    {
        this.AddOrOpenToTask.Execute -= AddToTask_Execute;
        base.OnDeactivated();
    }

    protected override void OnCurrentObjectChanged(ObjectView view, CurrentObjectChangedEventArgs<PhoneCall> args)
    {
        base.OnCurrentObjectChanged(view, args);
        if (base.CurrentObject != null)
        {
            // Buttons are built from the call's Contact, which may be null.
            this.CreateButtonsFromContact(base.CurrentObject.Contact);
        }
    }

    protected override void StartNewCall(DevExpress.ExpressApp.Actions.SingleChoiceActionExecuteEventArgs e)
    {
        var task = this.View.GetParentTask();
        if (task.IsNotNull())
        {
            using (var iOs = this.Application.CreateObjectSpace(typeof(Task)))
            {
                var contact = this.CurrentObject.Contact ?? task.Contact;  //nested tasks has no contact; if no call-contact exists, we try main task contact
                // The entry is committed in its own object space, and the task entries collection
                // is then refreshed so it shows up.
                task.AddTaskEntryPhoneCall(iOs, contact, EntryDirection.Outgoing);
                iOs.CommitChanges();
            }
            this.Frame.RefreshTaskEntriesCollection();
        }
        // The selected item's data is passed as the number; the call's contact is passed along.
        base.Dial(e.SelectedChoiceActionItem.Data?.ToString(), base.CurrentObject.Contact, null);
    }

    private void AddToTask_Execute(object sender, DevExpress.ExpressApp.Actions.SimpleActionExecuteEventArgs e)
    {
        try
        {
            // The master frame's view, if it is a detail view, decides which contact is assigned.
            var detailView = this.Frame.GetMasterFrame().View as DetailView;
            var task = detailView?.CurrentObject as Task;
            if (task != null)
            {
                this.CurrentObject.Contact = task.Contact;
            }
            else
            {
                var contact = detailView?.CurrentObject as Contact;
                if (contact != null)
                {
                    this.CurrentObject.Contact = contact;
                }
            }
        }
        catch (Exception) { }
        // Runs whether or not a contact was assigned above.
        base.CurrentObject.AddOrOpenTaskWithConflictCheck(base.Application, base.ObjectSpace, base.Frame, e);
    }
}
