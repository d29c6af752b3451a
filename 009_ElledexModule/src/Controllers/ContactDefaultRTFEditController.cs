/*
 * For Contact views, sets the default font name and size of each rich text document, once it is
 * loaded, to the RichEditControlCompatibility defaults. OnActivated subscribes to the
 * CustomizeRichEditControl event of RichTextServiceController. Each control passed in is stored
 * and hooked to DocumentLoaded, where the defaults are applied. OnDeactivated removes both
 * handlers.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Office.Win;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System;
using DevExpress.ExpressApp.Win;

namespace Elledex.Module.Controllers {
    public class ContactDefaultRTFEditController : BusinessObjectViewController<Contact> {
        RichTextServiceController controller;
        /// <summary>
        /// Holds the control from the latest customize event so that OnDeactivated can remove its
        /// DocumentLoaded handler.
        /// </summary>
        DevExpress.XtraRichEdit.RichEditControl richEditControl;

        public ContactDefaultRTFEditController() {
        }
        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();
        }
        protected override void OnActivated() {
            base.OnActivated();
            // GetController returns null when the frame has no RichTextServiceController, and then
            // no rich edit control is customized.
            controller = Frame.GetController<RichTextServiceController>();
            if (controller != null) {
                controller.CustomizeRichEditControl += Controller_CustomizeRichEditControl;
            }
        }

        private void Controller_CustomizeRichEditControl(object sender, CustomizeRichEditEventArgs e) {
            richEditControl = e.RichEditControl;
            if(richEditControl != null) {
                richEditControl.DocumentLoaded += RichEditControl_DocumentLoaded;
            }
        }

        protected override void OnDeactivated() {
            if (controller != null) {
                controller.CustomizeRichEditControl -= Controller_CustomizeRichEditControl;
            }
            if (richEditControl != null) {
                richEditControl.DocumentLoaded -= RichEditControl_DocumentLoaded;
            }
            base.OnDeactivated();
        }
        private void RichEditControl_DocumentLoaded(
            object sender, 
            EventArgs e) {
            DevExpress.XtraRichEdit.RichEditControl control = (DevExpress.XtraRichEdit.RichEditControl)sender;
            if (control != null) {
                // DefaultCharacterProperties only affects text without its own formatting, and it
                // is set on every load because a loaded document brings its own defaults.
                control.Document.DefaultCharacterProperties.FontName = 
                    DevExpress.XtraRichEdit.RichEditControlCompatibility.DefaultFontName;
                control.Document.DefaultCharacterProperties.FontSize =
                    DevExpress.XtraRichEdit.RichEditControlCompatibility.DefaultFontSize;
            }
        }
    }
}
