/*
 * Shows .pdf files in a PdfViewer as a preview handler. Load only stores the path.
 * CreatePreviewControl then reads the whole file into memory, loads it into the viewer with the
 * navigation pane hidden and the zoom fitted to the page width.
 */
using System.Windows.Forms;
using DevExpress.XtraEditors.Base.Controls.Preview;
using DevExpress.XtraPdfViewer;
using Elledex.Extensions;

namespace Elledex.Module.Win.Preview
{
    public class PdfViewerPreviewHandler : WinPreviewHandlerBase
    {
        public const string SupportedFileExtensions = ".pdf";

        /// <summary>
        /// Stays empty until Load sets it, so the control must be created after Load.
        /// </summary>
        string filePath = string.Empty;

        public static string[] GetSupportedFileExtensions()
        {
            // Uses the same '|' separated format as the other handlers, and here it gives the
            // single entry ".pdf".
            return SupportedFileExtensions.Split('|').Select(x => x.Trim()).ToArray();
        }

        public override Control CreatePreviewControl()
        {
            PdfViewer pdfViewer = new PdfViewer();

            pdfViewer.NavigationPaneInitialVisibility = PdfNavigationPaneVisibility.Hidden;

            MemoryStream ms;

            // Copied to memory so the source file is not held open while the preview is shown
            using (FileStream fs = File.OpenRead(filePath))
                ms = fs.CopyToMemory();

            pdfViewer.LoadDocument(ms);

            pdfViewer.ZoomMode = PdfZoomMode.FitToWidth;

            return pdfViewer;
        }

        public override bool Load(string file, DevExpress.Dialogs.Core.Items.ShellItem shellItem)
        {
            // The base result is not used, and Load reports true once the path is stored.
            base.Load(file, shellItem);

            var result = false;

            try
            {
                filePath = file;
                result = true;
            }
            catch (Exception ex)
            {

            }

            return result;
        }
    }
}
