/*
 * Builds call buttons from a task's contact on task detail views. Each call logs an outgoing phone
 * entry on the task before the number is dialed.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;

namespace Elledex.Module.Win.Controllers;

public class TaskCallController : Elledex.Module.Win.Controllers.BaseControllers.CallControllerBaseWin<DevExpress.ExpressApp.DetailView, Elledex.Module.BusinessObjects.Task>
{
    public TaskCallController()
    {
    }

    protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.DetailView view, Module.Controllers.BaseControllers.CurrentObjectChangedEventArgs<Elledex.Module.BusinessObjects.Task> args)
    {
        base.OnCurrentObjectChanged(view, args);
        // Rebuilds the buttons whenever the shown task changes; a task without a contact passes
        // null.
        CreateButtonsFromContact(CurrentObject?.Contact);
    }

    /// <summary>
    /// Dials the chosen number (the default item: the contact's dialing number) and records the
    /// call as a new outgoing entry of the task.
    /// </summary>
    protected override void StartNewCall(DevExpress.ExpressApp.Actions.SingleChoiceActionExecuteEventArgs e)
    {
        var task = CurrentObject;
        var contact = task?.Contact;
        var number = e.SelectedChoiceActionItem?.Data?.ToString();
        // The default item carries no data, so the number falls back to the contact's dialing
        // number.
        if (string.IsNullOrWhiteSpace(number))
            number = contact?.DialingPhoneNumber;
        if (task is null || string.IsNullOrWhiteSpace(number))
            return;

        // The entry is created first so it can be handed to Dial along with the number. No entry
        // is made when the task or the number is missing.
        var entry = task.AddTaskEntryPhoneCall(ObjectSpace, contact, Elledex.Module.BusinessObjects.EntryDirection.Outgoing);
        Dial(number, contact, entry);
    }
}
