/*
 * Hooks the list view's open-item processing so that, when an incoming call's Oid can be read from
 * the view's Tag, opening a Contact or a Task attaches that PhoneCall instead of only showing the
 * record. OnActivated subscribes to the frame's selected-item event, and OnDeactivated
 * unsubscribes. The handler either runs the parametrized action, whose Execute passes the call to
 * AddOrOpenTask, or builds a Task detail view itself. Setting Handled suppresses the framework's
 * normal view, and any missing piece leaves default processing untouched.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module.BusinessObjects;
using Elledex.Extensions;
using Elledex.Phone.Module.Win;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Controllers;

public class PhoneCallAddOnOpenListViewController : ViewController<ListView>
{
    /// <summary>
    /// The Contact path runs this action through DoExecute with the PhoneCall as its parameter, so
    /// the Execute handler receives the call in ParameterCurrentValue.
    /// </summary>
    ParametrizedAction OpenPhoneCallView;
    ListViewProcessCurrentObjectController? listViewProcessCurrentObjectController;

    public PhoneCallAddOnOpenListViewController()
    {
        OpenPhoneCallView = new ParametrizedAction(this, this.GetActionID(nameof(OpenPhoneCallView)), nameof(PhoneCallAddOnOpenListViewController), typeof(PhoneCall));
        OpenPhoneCallView.Execute += OpenPhoneCallView_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        listViewProcessCurrentObjectController = this.Frame.GetController<ListViewProcessCurrentObjectController>();
        listViewProcessCurrentObjectController?.CustomProcessSelectedItem += ProcessController_CustomProcessSelectedItem;
    }

    protected override void OnDeactivated()
    {
        listViewProcessCurrentObjectController?.CustomProcessSelectedItem -= ProcessController_CustomProcessSelectedItem;
        base.OnDeactivated();
    }

    private void ProcessController_CustomProcessSelectedItem(object? sender, CustomProcessListViewSelectedItemEventArgs e)
    {
        if (View.ObjectTypeInfo.Type == typeof(Contact))
        {
            if (View.ObjectSpace.GetObject(this.View.CurrentObject) is Contact contact)
            {
                // Sicherstellen, dass ein PhoneCall im ObjectSpace existiert
                // IncomingCallOid stammt aus OpenPhoneCallViewController.Tag (gesetzt bei TAPI-Anruf)
                var phoneCallOid = View.GetIncomingCallOidFromTag();
                if (phoneCallOid.HasValue)
                {
                    // The call is loaded in the list view's own ObjectSpace, the same one the
                    // contact was fetched into, so setting Contact links two objects of one space.
                    var phoneCall = ObjectSpace.GetObjectByKey<PhoneCall>(phoneCallOid.Value);
                    if (phoneCall != null)
                    {
                        phoneCall.Contact = contact;
                        OpenPhoneCallView.DoExecute(phoneCall);
                        // This is reached only when the call exists. A missing Oid or object
                        // leaves Handled false, and the row opens normally.
                        e.Handled = true;
                    }
                }
            }
        }
        else if (View.ObjectTypeInfo.Type == typeof(Task))
        {
            // A separate object space is used so the task, the call and the detail view built
            // below all share it, rather than editing objects of the list view's space.
            var newObjectSpace = Application.CreateObjectSpace(typeof(Task));
            var task = newObjectSpace.GetObject(this.View.CurrentObject) as Task;
            if (task is { Contact: not null })
            {
                // When this view's Tag yields no Oid, the lookup is retried on a View held in this
                // view's Tag, if there is one.
                var phoneCallOid = View.GetIncomingCallOidFromTag() ?? (View.Tag as View)?.GetIncomingCallOidFromTag();
                if (phoneCallOid.HasValue)
                {
                    var phoneCall = newObjectSpace.GetObjectByKey<PhoneCall>(phoneCallOid.Value);
                    if (phoneCall != null)
                    {
                        phoneCall.Contact = task.Contact;
                        phoneCall.AddPhoneCallToTask(newObjectSpace, task, task.Contact);
                        e.InnerArgs.ShowViewParameters.CreatedView = Application.CreateDetailView(newObjectSpace, task);
                        e.Handled = true;
                    }
                }
            }
        }
    }

    private void OpenPhoneCallView_Execute(object? sender, ParametrizedActionExecuteEventArgs e)
    {
        if (e.ParameterCurrentValue is not PhoneCall phoneCall)
            return;

        phoneCall.AddOrOpenTask(Application, e);
    }
}
