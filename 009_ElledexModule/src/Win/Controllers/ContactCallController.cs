using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    using DevExpress.ExpressApp;

    public class ContactCallController : Controllers.BaseControllers.CallControllerBaseWin<DevExpress.ExpressApp.ObjectView, Contact>
    {
        public ContactCallController()
        {
        }

        protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.ObjectView view, Elledex.Module.Controllers.BaseControllers.CurrentObjectChangedEventArgs<Contact> args)
        {
            base.OnCurrentObjectChanged(view, args);
            // Dial buttons are rebuilt from the new current contact each time the selection
            // changes.
            CreateButtonsFromContact(CurrentObject);
        }
    }
}
