/*
 * Finds contacts by phone number. The action asks for a number, then makes sure a list view model
 * node with a dedicated id exists, adding one bound to the Contact class the first time. It then
 * builds a collection source with a criterion over PhoneNumbers and opens the result list from the
 * action's frame.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using static Elledex.Extensions.MiscellaneousExtensions;

namespace Elledex.Module.Controllers;
public class ContactFindByPhoneNumberController:BusinessObjectListViewController<Contact>
{
    /// <summary>
    /// The id is derived from Contact.ListViewId. It names the model node that is looked up and, if
    /// missing, created on the first search.
    /// </summary>
    private static readonly string ListViewId=Contact.ListViewId+"_ContactFindByPhoneNumber";
    private SimpleAction findAction;
    private const string STR_View_Caption="Kontakte Suche";
    private const string STR_FilterName="Contact_Search";

    public ContactFindByPhoneNumberController()
    {
        findAction=new SimpleAction(this,this.GetActionID(nameof(findAction)),DevExpress.Persistent.Base.PredefinedCategory.Filters)
        {
            Caption="Kontakt per Nummer finden",
            ImageName="Action_Search"
        };
        findAction.Execute+=FindAction_Execute;
    }

    private void FindAction_Execute(object sender,SimpleActionExecuteEventArgs e)
    {
        // The first callback receives the entered text as p. The empty second callback means that
        // cancelling does nothing. The last two strings are the field label and the prompt.
        Application.ShowInputPopup((p) =>
        {
            bool found=false;
            // Every model view is scanned for the id, so the node is added only once and later
            // searches reuse it.
            foreach(var viewid in Application.Model.Views)
            {
                if(viewid.Id==ListViewId)
                    found=true;
            }

            if(!found)
            {
                var newView=Application.Model.Views.AddNode<IModelListView>(ListViewId);
                newView.ModelClass=Application.Model.BOModel.GetClass(typeof(Contact));
            }
            // Each search gets its own object space, so the result list does not share objects
            // with the calling view.
            var os=Application.CreateObjectSpace(typeof(Contact));
            var cs=Application.CreateCollectionSource(os,typeof(Contact),ListViewId);
            // Matches an exact number or one that starts with the input.
            cs.Criteria[STR_FilterName]=CriteriaOperator.Parse("(PhoneNumbers[Number = ?]) or (PhoneNumbers[Number like ?])",p,p+"*");
            var dv=Application.CreateListView(ListViewId,cs,false);
            dv.Caption=STR_View_Caption;
            // The popup is accepted after the action has run, so the list is shown here.
            Application.ShowViewStrategy.ShowView(new ShowViewParameters(dv),new ShowViewSource(Frame,findAction));

        },() => { },"Nummer:","Bitte geben Sie die Nummer, nach der gesucht werden soll ein.");
    }
}
