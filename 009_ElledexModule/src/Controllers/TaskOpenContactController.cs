/*
 * Adds an Edit-category action to Task views that opens the detail view of the current task's
 * contact, passing the action's arguments on to CreateDetailView.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

public class TaskOpenContactController : BusinessObjectViewController<Task>
{
    SimpleAction OpenContact;
    public TaskOpenContactController():base()
    {
        OpenContact = new (this, GetType().Name + ".OpenContact", DevExpress.Persistent.Base.PredefinedCategory.Edit) { Caption = "Kontakt öffnen", ImageName = nameof(OpenContact) };
        OpenContact.Execute += OpenContact_Execute;
    }

    private void OpenContact_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        Application.CreateDetailView<Contact>(CurrentObject.Contact, e);
    }
}
