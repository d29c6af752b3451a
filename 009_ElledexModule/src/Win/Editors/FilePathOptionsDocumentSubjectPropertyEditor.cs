/*
 * Edits a document subject in a button edit whose glyph button copies the typed subject into the
 * file name, with spaces turned into underscores. Only FilePathOptions, EmailDialogOptions and
 * TaskSelectFileDialogOptions are accepted as the current object, and anything else is refused
 * when the repository item is set up. On a click the handler resolves which FilePathOptions to
 * write to. It then sets both the subject and the file name from the text currently in the
 * control.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.Controls;


namespace Elledex.Module.Win.Editors {
    [PropertyEditor(typeof(string), "FilePathOptionsDocumentSubjectPropertyEditor", false)]
    public class FilePathOptionsDocumentSubjectPropertyEditor : StringPropertyEditor, IComplexViewItem {
        private EditorButton btn;
        private EditorButtonImageOptions image;
        private SuperToolTip superToolTip;
        private IObjectSpace os;
        private XafApplication app;

        public FilePathOptionsDocumentSubjectPropertyEditor(Type objectType, IModelMemberViewItem info)
            : base(objectType, info) {
        }

        public void Setup(IObjectSpace objectSpace, XafApplication application) {
            this.os = objectSpace;
            this.app = application;
        }

        protected override object CreateControlCore() {
            return new ButtonEdit();
        }

        protected override DevExpress.XtraEditors.Repository.RepositoryItem CreateRepositoryItem() {
            return new DevExpress.XtraEditors.Repository.RepositoryItem();
        }

        protected override void SetupRepositoryItem(DevExpress.XtraEditors.Repository.RepositoryItem item) {
            base.SetupRepositoryItem(item);
            // Exact runtime types are compared, so a subclass of one of the three types is
            // rejected, and so is a missing object; the check uses the object that is current at
            // setup time.
            if (CurrentObject == null || (CurrentObject.GetType() != typeof(Elledex.Module.BusinessObjects.FilePathOptions) && CurrentObject.GetType() != typeof(Elledex.Module.BusinessObjects.EmailDialogOptions) && CurrentObject.GetType() != typeof(Elledex.Module.BusinessObjects.TaskSelectFileDialogOptions))) {
                throw new Exception("Ungültiger Typ für diesen Editor!");
            }
            image = new EditorButtonImageOptions();
            image.ImageUri = "MoveUp;Size16x16";
            superToolTip = new SuperToolTip();
            superToolTip.Items.Add("Der Dokumentenbetreff wird in den Dateinamen kopiert.");
            // The image and tooltip are kept in fields so Dispose can release them together with
            // the button.
            btn = new EditorButton(image, ButtonPredefines.Glyph, superToolTip);
            btn.Width = 50;
            btn.Click += Btn_Click;


            ((RepositoryItemButtonEdit)item).Buttons.Clear();
            ((RepositoryItemButtonEdit)item).Buttons.Add(btn);
            ((RepositoryItemButtonEdit)item).TextEditStyle = TextEditStyles.Standard;
            ((RepositoryItemButtonEdit)item).ValidateOnEnterKey = true;
        }

        protected override void Dispose(bool disposing) {
            // Image and tooltip are released only when the button exists, which means
            // SetupRepositoryItem passed the type check.
            if (btn != null) {
                btn.Click -= Btn_Click;
                btn.Dispose();
                image?.Dispose();
                superToolTip?.Dispose();
            }
            base.Dispose(disposing);
        }
        private void Btn_Click(object sender, EventArgs e) {
            Elledex.Module.BusinessObjects.FilePathOptions optionsObj = this.CurrentObject as Elledex.Module.BusinessObjects.FilePathOptions;
            // For an EmailDialogOptions, subject and file name are written to its nested
            // FilePathOptions, not to the dialog object itself.
            if (optionsObj == null && this.CurrentObject is Elledex.Module.BusinessObjects.EmailDialogOptions emailOptionsObj) {
                optionsObj = emailOptionsObj.FilePathOptions;
            }
            // TaskSelectFileDialogOptions is assignable to FilePathOptions, so its own properties
            // are set.
            if (optionsObj == null && this.CurrentObject is Elledex.Module.BusinessObjects.TaskSelectFileDialogOptions tfOptionsObj) {
                optionsObj = tfOptionsObj;
            }

            // ControlValue is the text in the editor, which may not yet be written to the
            // property.
            var controlValue = this.ControlValue as string;

            // With no options object to resolve, or text that is null or fails
            // IsNotEmptyOrWhiteSpace, both properties stay as they are.
            if (optionsObj != null && controlValue != null && controlValue.IsNotEmptyOrWhiteSpace()) {
                controlValue = controlValue.Trim();
                optionsObj.DocumentSubject = controlValue;
                // Example: '  Quarterly report ' becomes subject 'Quarterly report' and file name
                // 'Quarterly_report'; only spaces are replaced, and every other character passes
                // through.
                optionsObj.FileName = controlValue.Replace(" ", "_");

            }
        }
    }
}
