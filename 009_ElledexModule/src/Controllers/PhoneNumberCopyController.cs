/*
 * Adds a "Nummer kopieren" action to phone number list views that puts the current object's Number
 * on the clipboard as text.
 */
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Windows;

namespace Elledex.Module.Controllers
{
    public class PhoneNumberCopyController : BusinessObjectListViewController<PhoneNumber>
    {
        SimpleAction CopyNumber;

        public PhoneNumberCopyController() : base()
        {
            // The action appears in the Edit category, and its availability follows the
            // RequireMultipleObjects selection rule.
            CopyNumber = new SimpleAction(this, this.GetActionID("CopyNumber"), DevExpress.Persistent.Base.PredefinedCategory.Edit)
            {
                Caption = "Nummer kopieren",
                ImageName = "Action_Copy",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects,
            };
            this.CopyNumber.Execute += this.CopyNumber_Execute;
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

        private void CopyNumber_Execute(Object sender, SimpleActionExecuteEventArgs e)
        {
            // Only the Number of CurrentObject is copied, through the WPF clipboard API, not those
            // of every selected object.
            System.Windows.Clipboard.SetText(CurrentObject.Number);
        }
    }
}
