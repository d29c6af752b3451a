/*
 * Offers the new-email action on Contact detail views, with the displayed contact itself as
 * recipient; ContactNewEmailListViewController covers the list views.
 */
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class ContactNewEmailController: NewEmailControllerBaseWin<Contact>
{
    public ContactNewEmailController()
    {
        TargetViewType = ViewType.DetailView;
    }

    protected override IEmailRecipient GetContact()
    {
        return CurrentObject;
    }
}
