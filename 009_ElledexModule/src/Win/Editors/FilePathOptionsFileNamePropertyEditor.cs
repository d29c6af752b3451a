/*
 * Edits a file name in a button edit whose glyph button copies the typed name into the document
 * subject, with underscores turned into spaces. This is the reverse of the subject editor. Only
 * FilePathOptions, EmailDialogOptions and TaskSelectFileDialogOptions are accepted as the current
 * object, checked when the repository item is set up. On a click the target FilePathOptions is
 * resolved, and both properties are overwritten from the text in the control.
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
    [PropertyEditor(typeof(string), "FilePathOptionsFileNamePropertyEditor", false)]
    public class FilePathOptionsFileNamePropertyEditor : StringPropertyEditor, IComplexViewItem {
        private EditorButton btn;
        private EditorButtonImageOptions image;
        private SuperToolTip superToolTip;
        private IObjectSpace os;
        private XafApplication app;

        public FilePathOptionsFileNamePropertyEditor(Type objectType, IModelMemberViewItem info)
            : base(objectType, info) {
        }

        public void Setup(IObjectSpace objectSpace, XafApplication application) {
            this.os = objectSpace;
            this.app = application;
        }

        protected override object CreateControlCore() {
            return new ButtonEdit();
        }

        protected override RepositoryItem CreateRepositoryItem() {
            return new RepositoryItem();
        }

        protected override void SetupRepositoryItem(RepositoryItem item) {
            base.SetupRepositoryItem(item);
            // Exact runtime types are compared, so subclasses and a missing current object both
            // make setup throw before any button is created.
            if (CurrentObject == null || (CurrentObject.GetType() != typeof(Elledex.Module.BusinessObjects.FilePathOptions) && CurrentObject.GetType() != typeof(Elledex.Module.BusinessObjects.EmailDialogOptions) && CurrentObject.GetType() != typeof(Elledex.Module.BusinessObjects.TaskSelectFileDialogOptions))) {
                throw new Exception("Ungültiger Typ für diesen Editor!");
            }
            image = new EditorButtonImageOptions();
            image.ImageUri = "MoveDown;Size16x16";
            superToolTip = new SuperToolTip();
            superToolTip.Items.Add("Der Dateiname wird in den Betreff kopiert.");
            // The image and tooltip are kept in fields so Dispose can release them along with the
            // button.
            btn = new EditorButton(image, ButtonPredefines.Glyph, superToolTip);
            btn.Width = 50;
            btn.Click += Btn_Click;


            ((RepositoryItemButtonEdit)item).Buttons.Clear();
            ((RepositoryItemButtonEdit)item).Buttons.Add(btn);
            ((RepositoryItemButtonEdit)item).TextEditStyle = TextEditStyles.Standard;
            ((RepositoryItemButtonEdit)item).ValidateOnEnterKey = true;
        }

        protected override void Dispose(bool disposing) {
            // Nothing is released unless SetupRepositoryItem got past the type check and created
            // the button.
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
            // An EmailDialogOptions is not itself the target; its nested FilePathOptions receives
            // the values.
            if (optionsObj == null && this.CurrentObject is Elledex.Module.BusinessObjects.EmailDialogOptions emailOptionsObj) {
                optionsObj = emailOptionsObj.FilePathOptions;
            }
            // TaskSelectFileDialogOptions is assignable to FilePathOptions, so its own properties
            // are set.
            if (optionsObj == null && this.CurrentObject is Elledex.Module.BusinessObjects.TaskSelectFileDialogOptions tfOptionsObj) {
                optionsObj = tfOptionsObj;
            }

            // Takes the text as shown in the editor, which may differ from the property value
            // until it is written back.
            var controlValue = this.ControlValue as string;

            // Without a resolvable options object, or with text that is null or fails
            // IsNotEmptyOrWhiteSpace, nothing changes.
            if (optionsObj != null && controlValue != null && controlValue.IsNotEmptyOrWhiteSpace()) {
                controlValue = controlValue.Trim();
                optionsObj.FileName = controlValue;
                // Example: 'Annual_review_2 ' becomes file name 'Annual_review_2' and subject
                // 'Annual review 2'; a name typed with spaces keeps them in both properties, since
                // only underscores are replaced.
                optionsObj.DocumentSubject = controlValue.Replace("_", " ");
            }
        }
    }
}
