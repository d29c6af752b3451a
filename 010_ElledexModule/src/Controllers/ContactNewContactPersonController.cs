/*
 * Creates a new contact person from the contact in the detail view. The current contact is
 * committed first, after a conflict check. It is then cloned into a new object space, and only its
 * phone numbers whose phone type field lacks NonCloneable are copied. Finally, a home mailing
 * address is replaced, FileAs is cleared, and the unsaved copy opens in a detail view.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System.Reflection;

namespace Elledex.Module.Controllers;
public class ContactNewContactPersonController:BusinessObjectDetailViewController<Contact>
{
    public SimpleAction NewContactPerson;

    public ContactNewContactPersonController()
    {
        // The action is in the object-creation category and requires a single object.
        NewContactPerson=new SimpleAction(this,this.GetActionID(nameof(NewContactPerson)),PredefinedCategory.ObjectsCreation)
        {
            Caption="Neuer Ansprechpartner",
            ImageName="NewContact",
            SelectionDependencyType=SelectionDependencyType.RequireSingleObject
        };
        NewContactPerson.Execute+=NewContactPerson_Execute;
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

    private void NewContactPerson_Execute(object sender,SimpleActionExecuteEventArgs e)
    {
        // Aktuellen Kontakt precommitten, falls die Konflikt-Abfrage das erlaubt
        ObjectSpace.CommitChangesWithConflictCheck(CurrentObject,Frame);

        // new ObjectSpace to detach the new object
        var os=Application.CreateObjectSpace(typeof(Contact));

        // clone the current Contact and all selected properties
        var cloner=new DevExpress.Persistent.Base.Cloner();
        // The contact is fetched into the new object space before cloning, so the clone and its
        // copied phone numbers all belong to that space.
        var newContactPerson=(Contact)cloner.CloneTo(os.GetObject(CurrentObject),typeof(Contact));

        CurrentObject.PhoneNumbers.ForEach(x =>
        // PhoneNumbers whose phone type (field) is not marked NonCloneable are copied (the original stays with the contact)
        {
            // PhoneType.ToString() gives the enum member name, and GetField looks up that member
            // so its NonCloneable attribute can be checked. Numbers with a marked type are not
            // copied.
            if(x.PhoneType.GetType().GetField(x.PhoneType.ToString()).GetCustomAttribute<NonCloneableAttribute>().IsNull())
                newContactPerson.PhoneNumbers.Add((PhoneNumber)cloner.CloneTo(os.GetObject(x),typeof(PhoneNumber)));
        }
        );

        // A home mailing address is not taken over
        if(newContactPerson.SelectedMailingAddress==MailingAddress.Home)
        {
            // Example: with Home selected, an empty or missing business address gives NotSelected,
            // and a filled one gives Business.
            if(newContactPerson.BusinessAddress is null||newContactPerson.BusinessAddress.ToString().IsEmptyOrWhiteSpace())
            {
                newContactPerson.SelectedMailingAddress=MailingAddress.NotSelected;
            }
            else
            {
                newContactPerson.SelectedMailingAddress=MailingAddress.Business;
            }
        }

        // FileAs zurücksetzen
        newContactPerson.FileAs=null;

        // The new contact is only shown here, not committed; it stays unsaved in os until it is
        // saved in that view.
        e.ShowViewParameters.CreatedView=Application.CreateDetailView(os,newContactPerson);
    }
}
