/*
 * Places the shared call action on contact link list views. A call dials the contact of the
 * focused link, whichever action item was chosen.
 */
using DevExpress.ExpressApp.Actions;

namespace Elledex.Module.Win.Controllers
{
    using DevExpress.ExpressApp;
    using Elledex.Module.BusinessObjects;
    using Win.Controllers.BaseControllers;


    public class ContactLinkNewCallController : CallControllerBaseWin<DevExpress.ExpressApp.ListView, ContactLink>
    {
        public ContactLinkNewCallController()
        {
        }

        protected override void StartNewCall(SingleChoiceActionExecuteEventArgs e)
        {
            this.Dial(CurrentObject?.Contact);
        }
    }
}
