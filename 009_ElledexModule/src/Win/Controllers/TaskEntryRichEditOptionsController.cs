/*
 * Corrects how a task entry's Text is shown in the detail view's rich-text editor. Once the editor
 * controls exist, it hooks the "Text" item's RichEditControl. On the first qualifying
 * DocumentLoaded it either reparses raw RTF that was shown as plain text or reloads the stored
 * text as plain text, then unhooks itself.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.Persistent.Base;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryRichEditOptionsController : ObjectViewController<DetailView, TaskEntry>
    {
        /// <summary>
        /// Last control found for the Text item, kept so the handler can read its Document and
        /// OnDeactivated can unhook it.
        /// </summary>
        private RichEditControl _rtfEdit;

        public TaskEntryRichEditOptionsController()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            View.CustomizeViewItemControl<ViewItem>(this, item =>
            {
                _rtfEdit = (item.Control as RichEditorContainer).Control as RichEditControl;
                if (_rtfEdit == null)
                {
                    return;
                }

                _rtfEdit.DocumentLoaded += Edit_DocumentLoaded;
            }, "Text");
        }

        private void Edit_DocumentLoaded(object sender, EventArgs e)
        {
            // Without a TaskEntry the handler stays attached and waits for the next load.
            if (View.CurrentObject is not TaskEntry root)
            {
                return;
            }

            if (string.IsNullOrEmpty(root.Text))
            {
                // An empty Text leaves nothing to correct, so the handler is removed right away.
                _rtfEdit.DocumentLoaded -= Edit_DocumentLoaded;
                return;
            }

            DevExpress.XtraRichEdit.API.Native.Document doc = _rtfEdit.Document;

            // Text beginning with {\rtf means the RTF markup was loaded as literal characters.
            // Assigning it to RtfText makes the control parse it as formatting.
            if (doc.Text.StartsWith("{\\rtf"))
            {
                // Unsubscribing before changing the document keeps any reload caused by the
                // assignment from re-entering this handler.
                _rtfEdit.DocumentLoaded -= Edit_DocumentLoaded;
                doc.RtfText = doc.Text;
                return;
            }

            // Stored text without a <body> tag is treated as non-HTML. Clearing and then setting
            // Text reloads it as plain characters, but only when the control currently shows
            // something.
            if (!string.IsNullOrEmpty(root.Text) && !root.Text.Contains("<body>") && doc.Text != "")
            {
                _rtfEdit.DocumentLoaded -= Edit_DocumentLoaded;
                doc.Text = "";
                doc.Text = root.Text;
            }
        }

        protected override void OnDeactivated()
        {
            if (_rtfEdit != null)
            {
                _rtfEdit.DocumentLoaded -= Edit_DocumentLoaded;
            }
            base.OnDeactivated();
        }
    }
}
