/*
 * Shows the contents of the file referenced by a FileInfo property in a read-only rich text
 * control without rulers. Reading the value loads the file by its full path, or shows an empty
 * document when there is no object or no file. The value handed back is always the unchanged
 * property value.
 */
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraRichEdit;
using System;
using System.IO;

namespace Elledex.Module.Win.Editors {
    [PropertyEditor(typeof(System.IO.FileInfo), "FileInfoTextFilePropertyEditor", false)]
    public class FileInfoTextFilePropertyEditor : WinPropertyEditor {
        private RichEditControl control;
        public FileInfoTextFilePropertyEditor(Type objectType, IModelMemberViewItem model) : base(objectType, model) {
        }
        protected override object CreateControlCore() {
            control = new RichEditControl();
            control.Appearance.Text.Options.UseTextOptions = true;
            control.Appearance.Text.TextOptions.Trimming = DevExpress.Utils.Trimming.None;
            control.Appearance.Text.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            control.Options.Behavior.OfficeScrolling = DocumentCapability.Enabled;
            control.Options.Behavior.Zooming = DocumentCapability.Enabled;
            control.Options.HorizontalRuler.Visibility = RichEditRulerVisibility.Hidden;
            // A loaded file whose format cannot be determined is imported as RTF.
            control.Options.Import.FallbackFormat = DocumentFormat.Rtf;
            control.Options.VerticalRuler.Visibility = RichEditRulerVisibility.Hidden;
            control.ReadOnly = true;
            return control;
        }

        protected override void Dispose(bool disposing) {
            control?.Dispose();
            // Nulling the field makes later reads and value requests skip the control.
            control = null;
            base.Dispose(disposing);
        }

        protected override object GetControlValueCore() {
            // Returns the property value unchanged, so writing the editor's value never alters the
            // FileInfo.
            return control != null ? PropertyValue : null;
        }

        protected override void OnControlCreated() {
            base.OnControlCreated();
            // Loads the file as soon as the control exists, without waiting for the next value
            // read.
            ReadValue();
        }

        protected override void ReadValueCore() {
            if (control != null) {
                if (CurrentObject != null && PropertyValue != null) {
                    FileInfo file = PropertyValue as FileInfo;
                    control.LoadDocument(file.FullName);
                } else {
                    // With no object or no file, an empty document replaces whatever was shown
                    // before.
                    control.CreateNewDocument(false);
                }
            }
        }
    }
}
