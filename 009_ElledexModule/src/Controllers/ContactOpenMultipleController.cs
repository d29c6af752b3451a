/*
 * Adds an action to the root Contact list view that opens each selected contact in its own detail
 * view. The action only works with more than one contact selected.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System.Windows.Forms;
using Elledex.Extensions;

namespace Elledex.Module.Controllers {
    public class ContactOpenMultipleController : BusinessObjectListViewController<Contact> {
        private SimpleAction OpenMarkedContact;
        public ContactOpenMultipleController() {
            TargetViewNesting = Nesting.Root;
            // The action ID is built from the controller's type name plus ".OpenMarkedContact".
            OpenMarkedContact = new SimpleAction(this, this.GetType().Name + ".OpenMarkedContact", PredefinedCategory.Reports) {
                Caption = "Öffnen",
                ImageName = "Open",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects
            };
            // The shortcut string is built from the Keys names, giving "Enter + Control".
            OpenMarkedContact.Shortcut = Keys.Enter.ToString() + " + " + Keys.Control.ToString();
            OpenMarkedContact.Execute += OpenMarkedTasks_Execute;
        }
        protected override void OnActivated() {
            base.OnActivated();
        }
        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();
        }
        protected override void OnDeactivated() {
            base.OnDeactivated();
        }
        private void OpenMarkedTasks_Execute(object sender, SimpleActionExecuteEventArgs e) {
            // SelectedObjects is cast to Contact one by one, and each OpenDetailView call opens a
            // separate view.
            foreach (Contact obj in SelectedObjects) {
                Application.OpenDetailView(obj);
            }
        }
    }
}
