/*
 * Previews mail and HTML files in a read-only RichEditControl. Load converts a .msg or .eml file
 * through MsgHelper into a file the editor can open and stores that path. It returns false when
 * the extraction times out or yields null. CreatePreviewControl then loads the stored path in
 * simple view. Copying puts only the plain text of the selection on the clipboard, both from
 * Ctrl+C and from the "Kopieren" context menu item, because the HTML clipboard format is disabled.
 * Dispose unhooks both editor events.
 */
using System.Windows.Forms;
using DevExpress.Utils.Menu;
using DevExpress.XtraEditors.Base.Controls.Preview;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Elledex.Extensions;
using Elledex.Mapi;

namespace Elledex.Module.Win.Preview
{
    public class RichEditPreviewHandler : WinPreviewHandlerBase
    {
        // extensions shown in the XtraRichEdit control; .msg/.eml are extracted first
        public const string SupportedFileExtensions = ".eml|.msg|.htm|.html|.mht";

        string filePath = string.Empty;
        /// <summary>
        /// Null until CreatePreviewControl runs, and ClipboardGetText relies on it having been set
        /// by then.
        /// </summary>
        RichEditControl? _editor;

        public static string[] GetSupportedFileExtensions()
        {
            // Splitting ".eml|.msg|.htm|.html|.mht" on '|' gives five extensions, each trimmed.
            return SupportedFileExtensions.Split('|').Select(x => x.Trim()).ToArray();
        }

        public override Control CreatePreviewControl()
        {
            _editor = new RichEditControl();
            _editor.ActiveViewType = RichEditViewType.Simple;
            // Turning off HTML clipboard data while leaving Copy enabled means copied content
            // carries no markup.
            _editor.Options.ClipboardFormats.Html = RichEditClipboardMode.Disabled;
            _editor.Options.Behavior.Copy = DocumentCapability.Enabled;
            _editor.ReadOnly = true;
            _editor.KeyUp += Editor_KeyUp;
            _editor.PopupMenuShowing += Editor_PopupMenuShowing;
            _editor.LoadDocument(filePath);

            return _editor;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_editor is not null)
                    _editor.KeyUp -= Editor_KeyUp;

                if (_editor is not null)
                    _editor.PopupMenuShowing -= Editor_PopupMenuShowing;
            }

            base.Dispose(disposing);
        }

        private void ClipboardGetText()
        {
            // GetText on the selection returns plain text, and an empty selection leaves the
            // clipboard as it was.
            var text = _editor!.Document.GetText(_editor.Document.Selection);

            if (text.IsNotEmpty())
            {
                Clipboard.SetText(text);

            }
        }

        private void Editor_PopupMenuShowing(object sender, PopupMenuShowingEventArgs e)
        {
            var menu = (DXSubMenuItem)e.Menu;

            // The item is found by its caption "Kopieren", so this only works with that menu text.
            // If no item has that caption, the menu is left unchanged.
            var copyMenuItem = menu.Items.FirstOrDefault(item => item.Caption == "Kopieren");

            if (copyMenuItem is null)
                return;

            copyMenuItem.Click += (s, args) => ClipboardGetText();
        }

        private void Editor_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on key release, after the editor has handled Ctrl+C itself, so the plain text
            // set here is what remains on the clipboard.
            if (e.Control && e.KeyCode == Keys.C)
                ClipboardGetText();
        }


        public override bool Load(string file, DevExpress.Dialogs.Core.Items.ShellItem shellItem)
        {
            // The extension check ignores case, so "Mail.MSG" is extracted as well.
            if (@file.IsNotEmpty() && Path.GetExtension(@file).EqualsAny(StringComparison.CurrentCultureIgnoreCase, ".msg", ".eml"))
            {
                // The extraction timed out: there is nothing to show
                try
                {
                    // Load is synchronous, so it blocks on the asynchronous extraction, and the
                    // extracted file's path replaces the original path.
                    file = MsgHelper.ExtractMsgFileToFolderAsync(file).GetAwaiter().GetResult();
                }
                catch (TimeoutException)
                {
                    return false;
                }
            }

            // The extraction may yield null, and then there is no file to preview.
            if (file is null)
                return false;

            var result = base.Load(file, shellItem);

            // From here on the handler works with the extracted file rather than the .msg or .eml,
            // and this path is the one CreatePreviewControl loads.
            filePath = file;

            return result;
        }
    }
}
