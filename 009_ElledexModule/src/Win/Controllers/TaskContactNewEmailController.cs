using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Task e-mail controller for contacts; the dialog options are built from the selected contact.
    /// </summary>
    public class TaskContactNewEmailController : TaskNewEmailControllerBaseWin<Contact>
    {
        public TaskContactNewEmailController()
        {

        }
        protected override void OnActivated()
        {
            base.OnActivated();

        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        /// <summary>
        /// The task the contact list belongs to: the task shown in the owning detail view, or null
        /// for a contact list of its own.
        /// </summary>
        protected override Elledex.Module.BusinessObjects.Task GetCurrentTask()
        {
            return View.GetParentTask();
        }

        protected override void CreateEmail(SingleChoiceActionExecuteEventArgs e)
        {
            // CurrentObject is the contact of this view and may be null when nothing is selected.
            ShowEmailDialogOptions(e, CurrentObject);
        }
    }
}
