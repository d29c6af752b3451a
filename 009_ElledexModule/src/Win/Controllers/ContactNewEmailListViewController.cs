/*
 * Offers the new-email action in root Contact list views, with the current contact as recipient.
 * Because of the nesting restriction, Contact lists embedded in other views do not get this
 * controller.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class ContactNewEmailListViewController: NewEmailControllerBaseWin<Contact>
{
    public ContactNewEmailListViewController()
    {
        TargetViewType = ViewType.ListView;

        TargetViewNesting = Nesting.Root;
    }

    protected override IEmailRecipient GetContact()
    {
        return CurrentObject;
    }
}
