/*
 * Makes a contact in a task's nested contact list the task's main contact. The action needs one
 * selected row and is deactivated when the view has no parent task. On execute, the previous main
 * contact goes into the task's contact list and the selected contact is taken out of it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using static Elledex.Extensions.BOExtensions;

namespace Elledex.Module.Controllers;
public class ContactLinkSetAsTaskContactController:BusinessObjectListViewController<Contact>
{
    public SimpleAction SetAsTaskContact;

    public ContactLinkSetAsTaskContactController()
    {
        TargetViewNesting=Nesting.Nested;
        // The action id is built from the runtime type name plus ".SetAsTaskContact".
        SetAsTaskContact=new SimpleAction(this,GetType().Name+".SetAsTaskContact",DevExpress.Persistent.Base.PredefinedCategory.Edit)
        {
            Caption="Als Vorgangskontakt",
            ImageName="ContactMove",
            SelectionDependencyType=SelectionDependencyType.RequireSingleObject
        };
        SetAsTaskContact.Execute+=SetAsTaskContact_Execute;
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

    protected override void OnCurrentObjectChanged(ListView view,CurrentObjectChangedEventArgs<Contact> args)
    {
        base.OnCurrentObjectChanged(view,args);
        // Deaktiviere die Action, wenn dies keine ContactLink-Liste ist
        if(View.GetParentTask().IsNull())
            SetAsTaskContact.Active.SetItemValue(string.Empty,false);
    }

    private void SetAsTaskContact_Execute(object sender,SimpleActionExecuteEventArgs e)
    {
        // Alten TaskContact in Contacts kopieren
        // Neue Task.Contact = current object
        // Current object aus Contacts entfernen
        var task=View.GetParentTask();
        if(task is not null)
        {
            // The action requires a single selection, so the first selected contact is the one
            // chosen.
            var newContact=e.SelectedObjects.Cast<Contact>().ToList().FirstOrDefault();
            // The old contact is added only if it is not already in the list, so it never appears
            // twice.
            if(!task.Contacts.Contains(task.Contact))
                task.Contacts.Add(task.Contact);
            task.Contact=newContact;
            // Removing the new main contact keeps it from being both the main contact and a linked
            // contact. Example: Contact A with Contacts {B}; choosing B gives Contact B with
            // Contacts {A}.
            task.Contacts.Remove(newContact);
        }
    }
}
