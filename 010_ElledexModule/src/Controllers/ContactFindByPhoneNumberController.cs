using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using static Elledex.Extensions.MiscellaneousExtensions;

namespace Elledex.Module.Controllers;
/// <summary>
/// Lets the user enter a phone number and opens a contact list for it.
/// </summary>
public class ContactFindByPhoneNumberController:BusinessObjectListViewController<Contact>
{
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
        Application.ShowInputPopup((p) =>
        {
            bool found=false;
            // The model view for the search is added once per application model; later searches
            // reuse it.
            foreach(var viewid in Application.Model.Views)
            {
                if(viewid.Id==ListViewId)
                    found=true;
            }

            if(!found)
            {
                var newView=Application.Model.Views.AddNode<IModelListView>(ListViewId);
                newView.ModelClass=Application.Model.BOModel.GetClass(typeof(Contact));
                // Matches an exact number or one that starts with the input; the criteria are
                // stored with the number of the first search.
                newView.Criteria=CriteriaOperator.Parse("(PhoneNumbers[Number = ?]) or (PhoneNumbers[Number like ?])",p,p+"*").ToString();
            }
            // A fresh object space keeps the result list apart from the current view.
            var os=Application.CreateObjectSpace(typeof(Contact));
            var dv=Application.CreateListView(Contact.ListViewId,Application.CreateCollectionSource(os,typeof(Contact),Contact.ListViewId),false);
            e.ShowViewParameters.CreatedView=dv;

        },() => { },"Nummer:","Bitte geben Sie die Nummer, nach der gesucht werden soll ein.");
    }
}
