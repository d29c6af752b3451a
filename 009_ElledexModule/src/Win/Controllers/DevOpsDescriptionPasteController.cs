/*
 * Lets a user paste a clipboard image into the Description rich-text editor of the
 * DevOpsWorkItemInputObject detail view with Ctrl+V. When the view's controls are created, it
 * finds the Description property editor, stores its RichEditControl in _editor and subscribes to
 * KeyDown. UnhookEditor removes that subscription before another editor is hooked and on
 * deactivation, so at most one editor is hooked at a time. The key handler inserts a copy of the
 * clipboard image at the caret and marks the key as handled.
 */
using DevExpress.Drawing;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.XtraRichEdit;
using Elledex.Module.Controllers;
using System.Drawing;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers
{
    public class DevOpsDescriptionPasteController : ViewController
    {
        private RichEditControl _editor;

        protected override void OnActivated()
        {
            base.OnActivated();
            View.ControlsCreated += View_ControlsCreated;
        }

        protected override void OnDeactivated()
        {
            View.ControlsCreated -= View_ControlsCreated;
            UnhookEditor();
            base.OnDeactivated();
        }

        private void View_ControlsCreated(object sender, EventArgs e)
        {
            // Only detail views whose object type is exactly DevOpsWorkItemInputObject are
            // handled; any other view leaves _editor as it is.
            if (View is not DetailView detailView || detailView.ObjectTypeInfo?.Type != typeof(DevOpsWorkItemInputObject))
                return;
            var propertyEditor = detailView.FindItem("Description") as PropertyEditor;
            // If the Description item is missing, or its control is not a RichEditControl, no
            // editor is hooked.
            if (propertyEditor?.Control is not RichEditControl editor)
                return;

            //View.ControlsCreated also fires after Edit() rebuilds the items,
            //so unhook from any previous editor instance before subscribing.
            UnhookEditor();
            _editor = editor;
            _editor.KeyDown += Editor_KeyDown;

        }

        private void UnhookEditor()
        {
            if (_editor != null)
                _editor.KeyDown -= Editor_KeyDown; 
            // _editor is cleared in every case, so it never refers to an editor that has no
            // subscription.
            _editor = null;
        }

        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            // Only key presses with Ctrl held on V, while the clipboard holds an image, are
            // intercepted; text pastes and all other keys go to the editor's own handling.
            if (!e.Control || e.KeyCode != Keys.V || !Clipboard.ContainsImage())
                return;
            var editor = (RichEditControl)sender;
            //Image.Clone() yields an independently owned bitmap, so the
            //inserted image survives disposal of the clipboard image.
            using (var image = Clipboard.GetImage())
            {
                // If no image comes back, the key press stays unhandled and the editor's normal
                // paste runs.
                if (image == null)
                    return;
                editor.Document.Images.Insert(editor.Document.CaretPosition, image.Clone() as Image);
                // Handled and SuppressKeyPress keep the key press from reaching the editor's
                // built-in paste handling after the image is inserted.
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }
    }
}
