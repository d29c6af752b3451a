/*
 * Watches the rich text editor supplied by RichTextServiceController and, each time its content
 * changes while the RTF holds an embedded picture group, moves the picture out of the text and
 * into a file on the task. OnActivated hooks the editor customization event, and that handler
 * hooks the document's ContentChanged. Document_ContentChanged calls ExtractFirstPicture
 * repeatedly. Each call decodes the first picture's hex data, saves it as a JPEG in a fresh
 * temporary folder, cuts the picture out of the RTF, writes the text back and creates an incoming
 * document entry on the current entry's task. OnDeactivated removes both handlers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.Persistent.Base;
using DevExpress.XtraEditors;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.Export;
using Elledex.Extensions;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers {
    public class TaskEntryDragDropPictureRTFEditController : BusinessObjectListViewController<TaskEntry> {
        DevExpress.ExpressApp.Office.Win.RichTextServiceController controller;
        DevExpress.XtraRichEdit.RichEditControl richEditControl;
        /// <summary>
        /// True while the extraction loop runs, so any ContentChanged raised by writing RtfText
        /// back returns at once instead of starting another extraction.
        /// </summary>
        bool isExtractingPicture;

        protected override void OnActivated() {
            base.OnActivated();
            controller = Frame.GetController<RichTextServiceController>();
            // Without the service controller there is no editor to customize, so nothing is
            // hooked.
            if(controller is null) return;
            controller.CustomizeRichEditControl += Controller_CustomizeRichEditControl;
        }
        protected override void OnDeactivated() {
            if(!(controller is null)) {
                controller.CustomizeRichEditControl -= Controller_CustomizeRichEditControl;
            }
            // The editor is only known once CustomizeRichEditControl has fired, so the
            // null-conditional covers views where that never happened.
            if(!(richEditControl?.Document is null)) {
                richEditControl.Document.ContentChanged -= Document_ContentChanged;
            }
            base.OnDeactivated();
        }

        void Controller_CustomizeRichEditControl(object sender, CustomizeRichEditEventArgs e) {
            richEditControl = e.RichEditControl;
            // HTML export of this editor embeds images in the output instead of referring to
            // separate image files.
            richEditControl?.Options.Export.Html.EmbedImages = true;
            if(richEditControl is null) return;
            if(richEditControl.Document is null) return;
            richEditControl.Document.ContentChanged += Document_ContentChanged;
        }

        private void Document_ContentChanged(object sender, EventArgs e) {
            if(isExtractingPicture) return;
            // "{\pict" opens an RTF picture group, and its presence is the only trigger for
            // extraction.
            if(richEditControl.Document.RtfText.Contains(@"{\pict")) {
                ("Es wird versucht das in dem Texteintrag befindliche Bild als neuen Eintrag hinzuzufügen." + Environment.NewLine.Repeat(2) + "Sollte der Vorgang fehlschlagen fügen Sie das Bild bitte als einzelne Datei hinzu.").ShowMsgBox(MessageBoxButtons.OK, MessageBoxIcon.Warning);
                isExtractingPicture = true;
                try {
                    var anyFiles = false;
                    while(ExtractFirstPicture(richEditControl.Document.RtfText)) anyFiles = true;
                    if(anyFiles) "Bitte entfernen Sie das Bild aus dem ursprünglichem Eintrag, sollte es noch vorhanden sein".ShowMsgBox();
                    return;
                } catch(Exception ex) {
                    ex.ShowAndThrowUserFriendlyException("Wir empfehlen dringendst keine Bilder in dem Vorgang im Textfeld zu hinterlegen." + Environment.NewLine.Repeat(2) + "Leider konnte das Bild nicht automatisch dem Vorgang als Datei hinzugefügt werden." + Environment.NewLine.Repeat(2) + "Speichern Sie das Bild und fügen es dann als Datei dem Vorgang hinzu.");
                } finally {
                    // Cleared in finally so later edits are checked again, even after a failed
                    // extraction.
                    isExtractingPicture = false;
                }
            }
        }

        /// <summary>
        /// Returns false when there is no picture group or the JPEG file is missing after saving;
        /// otherwise returns true after changing the document and creating the entry.
        /// </summary>
        private bool ExtractFirstPicture(string rtfTxt) {
            if(!rtfTxt.Contains(@"{\pict")) {
                return false;
            }
            // After a picscaley control word and any groups containing dximageuri, the named group
            // stream captures the characters up to the next closing brace, which is the picture's
            // hex data; Match only finds the first occurrence.
            var fileCheckInitialPicScaleText = @"picscaley\d+(\{[^\}]+dximageuri[^\}]+\})*(?'stream'[^\}]+)";
            // Line breaks inside the hex run are removed so every two characters form one byte.
            var picData = new Regex(fileCheckInitialPicScaleText).Match(rtfTxt).Groups["stream"].Value.Trim().Replace("\n", "").Replace("\r", "");
            // Example: 8 hex characters give len 4 and bytes[0] to bytes[3]; an odd trailing
            // character is dropped by the integer division.
            int len = picData.Length / 2;
            var bytes = new byte[len - 1 + 1];
            for(int i = 0; i <= len - 1; i++) {
                try {
                    bytes[i] = Convert.ToByte(picData.Substring(2 * i, 2), 16);
                } catch { }
            }
            // The image format is detected from the decoded bytes, but the file is always written
            // as JPEG.
            var img = Image.FromStream(new MemoryStream(bytes));
            var filePath = Path.GetTempPath();
            // A new GUID-named folder per picture keeps the fixed file name Bild.jpeg from
            // colliding between pictures.
            var dirPath = Path.Combine(filePath, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dirPath);
            var fileName = Path.Combine(dirPath, "Bild.jpeg");
            img.Save(fileName, ImageFormat.Jpeg);
            if(fileName.IsEmptyOrWhiteSpace() || !File.Exists(fileName)) return false;

            // The cut runs from the first shppict group to the last 15 hex characters of the
            // picture data, both searched in a copy of the RTF without line breaks.
            var pictureLeading = @"{\*\shppict";
            var pictureTrailing = picData.Substring(picData.Length - 15);
            var message = rtfTxt.Trim().Replace("\r", "").Replace("\n", "");
            var pictureIndexStart = message.IndexOf(pictureLeading);
            var pictureIndexEnd = message.IndexOf(pictureTrailing);
            var newText = message.Substring(0, pictureIndexStart);
            // Adding 17 skips the 15 matched characters plus the two characters after them.
            newText += message.Substring(pictureIndexEnd + 17);
            richEditControl.Document.RtfText = newText;
            // Attaches the saved JPEG to the task owning the current entry, using this view's
            // object space.
            CurrentObject.Task.CreateDocumentTaskEntryIncomming(ObjectSpace, fileName);
            return true;
        }
    }
}
