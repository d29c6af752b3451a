using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Phone.Module.Win.Controllers;

/// <summary>
/// New task action at contact level.
/// If a task is created and the current view has an incoming call OID in its tag,
/// the call object is linked to the contact and the task.
/// </summary>
public class ContactNewTaskFromPhoneCallController : BusinessObjectViewController<Contact>
{
    private ContactNewTaskController? contactNewTaskController;

    public ContactNewTaskFromPhoneCallController() { }

    protected override void OnActivated()
    {
        base.OnActivated();
        // Without a ContactNewTaskController in the frame this controller adds nothing.
        contactNewTaskController = Frame?.GetController<ContactNewTaskController>();
        if (contactNewTaskController is not null)
        {
            contactNewTaskController.ContactNewTask.Executed += ContactNewTask_Executed;
        }
    }
    /// <summary>
    /// Detaches the handler from the same controller instance it was attached to on activation.
    /// </summary>
    protected override void OnDeactivated()
    {
        if (contactNewTaskController is not null)
        {
            contactNewTaskController.ContactNewTask.Executed -= ContactNewTask_Executed;
        }
        base.OnDeactivated();
    }

    private void ContactNewTask_Executed(object? sender, ActionBaseEventArgs e)
    {
        var incomingCallOid = View.GetIncomingCallOidFromTag();
        // Acts only when the view tag holds a call OID and the new view shows a task.
        if (incomingCallOid.HasValue && e.ShowViewParameters.CreatedView.CurrentObject is Elledex.Module.BusinessObjects.Task)
        {
            // The call is loaded in the new task view's object space so it is saved together with
            // the task.
            var incomingCallObject = e.ShowViewParameters.CreatedView.ObjectSpace.GetObjectByKey<PhoneCall>(incomingCallOid.Value);
            if (incomingCallObject is not null)
            {
                // The contact is re-fetched into that same object space; an object from another
                // space cannot be assigned.
                incomingCallObject.Contact = e.ShowViewParameters.CreatedView.ObjectSpace.GetObject(CurrentObject);
                incomingCallObject.AddOrOpenTask(Application, e as SimpleActionExecuteEventArgs);
            }
        }
    }
}
