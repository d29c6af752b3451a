/*
 * Binds the popup batch-edit behaviour of BatchEditInPopupListViewControllerBase to Contact list
 * views. The constructor and lifecycle overrides only call the base class, so all behaviour comes
 * from there.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Elledex.Module.Win.Controllers
{
    public class ContactBatchEditInPopupListViewController : BatchEditInPopupListViewControllerBase<Contact>
    {
        public ContactBatchEditInPopupListViewController()
        {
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
    }
}
