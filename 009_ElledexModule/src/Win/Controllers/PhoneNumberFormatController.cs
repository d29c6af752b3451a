/*
 * Fills in and formats the phone number field of a PhoneNumber detail view in the WinForms UI.
 * Once the view controls exist, it finds the number and type editors by their binding field and
 * hooks their focus and validation events. It also hooks the frame's three save actions. Entering
 * an empty number editor, or validating the type editor, prefills the number from the contact's
 * business number. Leaving or validating the number editor reformats any value that does not start
 * with "+", and saving first moves focus to the type editor. OnDeactivated removes each handler
 * that OnViewControlsCreated added.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraEditors;
using Elledex.Extensions;

namespace Elledex.Module.Win.Controllers
{
    // For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.ViewController2.
    public class PhoneNumberFormatController : Elledex.Module.Controllers.BaseControllers.BusinessObjectDetailViewController<BusinessObjects.PhoneNumber>
    {
        DevExpress.ExpressApp.Win.Editors.StringEdit ctrlnumber;
        DevExpress.ExpressApp.Win.Editors.EnumEdit ctrlTyp;
        protected override void OnActivated()
        {
            base.OnActivated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            if (ctrlnumber != null) ctrlnumber.Enter -= CtrlNumber_Enter;
            if (ctrlTyp != null) ctrlTyp.Validated -= CtrlNumber_Enter;
            if (ctrlnumber != null) ctrlnumber.Leave -= CtrlNumber_Leave;
            if (ctrlnumber != null) ctrlnumber.Validated -= CtrlNumber_Leave;
            try
            {
                if (modificationsController != null)
                {
                    modificationsController.SaveAction.Execute -= SaveAction_Execute;
                    modificationsController.SaveAndCloseAction.Execute -= SaveAction_Execute;
                    modificationsController.SaveAndNewAction.Execute -= SaveAction_Execute;
                }
            }
            catch
            {

            }
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            // Access and customize the target View control.
            if (CurrentObject != null)
            {
                // Editors are only looked up when an object is shown, so otherwise both fields
                // stay null and no editor handler is attached.
                ctrlnumber = GetControlByFieldName("Number") as DevExpress.ExpressApp.Win.Editors.StringEdit;
                ctrlTyp = GetControlByFieldName("PhoneType") as EnumEdit;
                if (ctrlnumber != null) ctrlnumber.Enter += CtrlNumber_Enter;
                if (ctrlTyp != null) ctrlTyp.Validated += CtrlNumber_Enter;
                if (ctrlnumber != null) ctrlnumber.Leave += CtrlNumber_Leave;
                if (ctrlnumber != null) ctrlnumber.Validated += CtrlNumber_Leave;
            }
            try
            {
                // All three save actions share one handler; if the controller or an action is
                // missing, the exception is swallowed and saving is left unhooked.
                modificationsController = base.Frame.GetController<DevExpress.ExpressApp.SystemModule.ModificationsController>();
                modificationsController.SaveAction.Execute += SaveAction_Execute;
                modificationsController.SaveAndCloseAction.Execute += SaveAction_Execute;
                modificationsController.SaveAndNewAction.Execute += SaveAction_Execute;
            }
            catch
            {

            }
        }

        ModificationsController modificationsController;
        private void SaveAction_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                // Moving focus to the type editor takes it away from a focused number editor,
                // which raises Leave and formats the number before the save runs; errors such as a
                // null type editor are ignored.
                ctrlTyp.Focus();
            }
            catch
            {

            }
        }

        private void CtrlNumber_Enter(object sender, System.EventArgs e)
        {

            try
            {
                // Looks the number editor up again instead of using sender, because the type
                // editor's Validated event also calls this handler, and then sender is not the
                // number editor.
                DevExpress.ExpressApp.Win.Editors.StringEdit CtrlNumber = GetControlByFieldName("Number") as DevExpress.ExpressApp.Win.Editors.StringEdit;
                if (CtrlNumber == null) return;
                // A number already entered is never overwritten; prefilling only happens into an
                // empty or whitespace value.
                if (CtrlNumber.EditValue != null && CtrlNumber.EditValue.ToString().IsNotEmptyOrWhiteSpace()) return;
                // Prefill needs a contact, a type of Office or Business, and a non-blank business
                // number on that contact.
                if (CurrentObject != null && CurrentObject.Contact != null && CurrentObject.PhoneType.EqualsAny(BusinessObjects.PhoneType.Office, BusinessObjects.PhoneType.Business)
                    && CurrentObject.Contact.BusinessPhoneNumber.IsNotEmptyOrWhiteSpace())
                {
                    if (CurrentObject.Contact.BusinessPhoneNumber.Contains("-"))
                    {
                        // Keeps everything up to and including the last hyphen, e.g. a business
                        // number "12-34" gives "12-".
                        CtrlNumber.EditValue = CurrentObject.Contact.BusinessPhoneNumber.Substring(0, CurrentObject.Contact.BusinessPhoneNumber.LastIndexOf("-") + 1);
                        if (CurrentObject.PhoneType.EqualsAny(BusinessObjects.PhoneType.Office))
                        {
                            // For Office an extension of 0 is appended, so "12-" becomes "12-0";
                            // Business keeps the bare prefix.
                            CtrlNumber.EditValue = CtrlNumber.EditValue?.ToString() + "0";
                        }

                    }
                    else
                    {
                        CtrlNumber.EditValue = CurrentObject.Contact.BusinessPhoneNumber;
                    }
                }
            }
            catch
            {

            }
        }
        private void CtrlNumber_Leave(object sender, System.EventArgs e)
        {
            try
            {
                DevExpress.ExpressApp.Win.Editors.StringEdit CtrlNumber = sender as DevExpress.ExpressApp.Win.Editors.StringEdit;
                if (CtrlNumber == null) return;
                if (CtrlNumber.EditValue == null || CtrlNumber.EditValue.ToString().IsEmptyOrWhiteSpace()) return;
                // Values starting with "+" are left as typed; all others are replaced by the
                // result of the Format_Nr extension.
                if (!CtrlNumber.EditValue.ToString().StartsWith("+"))
                {
                    CtrlNumber.EditValue = CtrlNumber.EditValue.ToString().Format_Nr();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Searches only the direct children of the view's root control and returns the first one
        /// bound to the given field, or null.
        /// </summary>
        private System.Windows.Forms.Control GetControlByFieldName(string fieldName)
        {
            foreach (System.Windows.Forms.Control control in ((System.Windows.Forms.Control)View.Control).Controls)
            {
                foreach (System.Windows.Forms.Binding binding in control.DataBindings)
                {
                    if (binding.BindingMemberInfo.BindingField == fieldName) return control;
                }
            }
            return null;
        }
    }
}
