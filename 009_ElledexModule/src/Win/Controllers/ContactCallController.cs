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

        /// <summary>
        /// The default item dials the contact's dialing number; an item for one of the other
        /// numbers carries that number as its data.
        /// </summary>
        protected override void StartNewCall(DevExpress.ExpressApp.Actions.SingleChoiceActionExecuteEventArgs e)
        {
            var number = e.SelectedChoiceActionItem?.Data?.ToString();
            if (string.IsNullOrWhiteSpace(number))
                Dial(CurrentObject);
            else
                Dial(number, CurrentObject);
        }
    }
}
