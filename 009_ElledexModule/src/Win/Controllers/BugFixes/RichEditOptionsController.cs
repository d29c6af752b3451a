/*
 * Replaces the clipboard handling of rich text editors with a plain-text copy of the selection.
 * When RichTextServiceController customizes a RichEditControl, the HTML, RTF and plain-text
 * clipboard formats are disabled in the control's options. The controller then hooks that control
 * so Ctrl+C on key release, or a click on the context menu item captioned "Kopieren", writes the
 * selected text to the Windows clipboard. Only one editor is hooked at a time: RegisterEvents
 * first detaches the previously stored one.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.Utils.Menu;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace Elledex.Module.Win.Controllers.BugFixes
{
    public class RichEditOptionsController : ViewController
    {
        private RichTextServiceController? richTextServiceController;
        /// <summary>
        /// Editor whose KeyUp and PopupMenuShowing events are hooked. It is set by RegisterEvents
        /// and is not cleared by UnregisterEvents.
        /// </summary>
        private RichEditControl? _editor;

        protected override void OnActivated()
        {
            base.OnActivated();

            richTextServiceController = Frame.GetController<RichTextServiceController>();
            richTextServiceController?.CustomizeRichEditControl += RichTextServiceController_CustomizeRichEditControl;
        }

        protected override void OnDeactivated()
        {
            // Editor handlers are removed before the customization subscription, so no handler
            // outlives the controller's activation.
            UnregisterEvents();

            richTextServiceController?.CustomizeRichEditControl -= RichTextServiceController_CustomizeRichEditControl;
            base.OnDeactivated();
        }

        private void RegisterEvents(RichEditControl editor)
        {
            // Detaching first means a second customization, of the same or another control, leaves
            // no duplicate or stale subscriptions.
            UnregisterEvents();
            
            _editor = editor;

            _editor.KeyUp += Editor_KeyUp;
            _editor.PopupMenuShowing += Editor_PopupMenuShowing;
        }

        private void UnregisterEvents()
        {
            if (_editor is null)
            {
                return;
            }

            _editor.KeyUp -= Editor_KeyUp;
            _editor.PopupMenuShowing -= Editor_PopupMenuShowing;
        }

        private void ClipboardGetText()
        {
            // If there is no editor, selectedText is null. An empty selection also copies nothing,
            // so the clipboard keeps its previous content.
            string? selectedText = _editor?.Document.GetText(_editor.Document.Selection);

            if (string.IsNullOrEmpty(selectedText) is false)
            {
                System.Windows.Forms.Clipboard.SetText(selectedText);
            }
        }

        private void Editor_PopupMenuShowing(object? sender, PopupMenuShowingEventArgs e)
        {
            // The copy item is found by its caption only. If no item has this caption, no click
            // handler is added.
            DXMenuItem? menuCopy = e.Menu.Items.FirstOrDefault(item => item.Caption == "Kopieren");
            if (menuCopy is null)
            {
                return;
            }

            menuCopy.Click += (s, args) =>
            {
                ClipboardGetText();
            };
        }

        private void Editor_KeyUp(object? sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Runs on key release, after the key-down handling for the same keystroke.
            if (e.Control && e.KeyCode == System.Windows.Forms.Keys.C)
            {
                ClipboardGetText();
            }
        }

        private void RichTextServiceController_CustomizeRichEditControl(object? sender, CustomizeRichEditEventArgs e)
        {
            // Formats are disabled before the events are hooked, and both steps repeat for every
            // control the service customizes.
            ConfigureClipboardFormats(e.RichEditControl);
            RegisterEvents(e.RichEditControl);
        }

        private static void ConfigureClipboardFormats(RichEditControl? richEditControl)
        {
            if (richEditControl is null)
            {
                return;
            }
            richEditControl.Options.ClipboardFormats.Html = RichEditClipboardMode.Disabled;
            richEditControl.Options.ClipboardFormats.Rtf = RichEditClipboardMode.Disabled;
            richEditControl.Options.ClipboardFormats.PlainText = RichEditClipboardMode.Disabled;
        }
    }
}
