// Stand-in for DevExpress PDF processing and viewing (DevExpress.Pdf, DevExpress.XtraPdfViewer): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.Pdf
{
    /// <summary>Builds a PDF from the pages of other PDF files (joined with PDFsharp).</summary>
    public partial class PdfDocumentProcessor : IDisposable
    {
        private readonly List<string> documents = new List<string>();
        private string targetPath;

        public void CreateEmptyDocument(string path)
        {
            targetPath = path;
            documents.Clear();
        }

        public void CreateEmptyDocument() => CreateEmptyDocument(null);

        public void AppendDocument(string path) => documents.Add(path);

        public void LoadDocument(string path)
        {
            documents.Clear();
            documents.Add(path);
        }

        public void SaveDocument(string path) => SaveDocument(path, false);

        /// <summary>Writes the pages of the appended documents, in order, to <paramref name="path"/>.</summary>
        public void SaveDocument(string path, bool detachStream)
        {
            var sources = documents.Where(File.Exists).ToList();
            if (sources.Count == 0) return;
            using var target = new PdfSharp.Pdf.PdfDocument();
            foreach (var source in sources)
            {
                // Read into memory first: the target may be one of the sources.
                using var input = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(File.ReadAllBytes(source)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                foreach (var page in input.Pages) target.AddPage(page);
            }
            target.Save(path);
        }

        public void Dispose() { }
    }
}

namespace DevExpress.Pdf.Native
{
    internal static partial class NamespaceMarker { }
}

namespace DevExpress.XtraPdfViewer
{
    public enum PdfNavigationPaneVisibility { Default, Visible, Hidden, Collapsed, Expanded }

    public enum PdfZoomMode { Custom, ActualSize, FitToWidth, FitToVisible, PageLevel }

    /// <summary>Shows a PDF document. Pages are not rendered; the control shows the document size.</summary>
    public partial class PdfViewer : UserControl
    {
        private readonly Label info = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        private byte[] document = Array.Empty<byte>();

        public PdfViewer()
        {
            Controls.Add(info);
        }

        public PdfNavigationPaneVisibility NavigationPaneInitialVisibility { get; set; }
        public PdfZoomMode ZoomMode { get; set; }
        public float ZoomFactor { get; set; } = 100f;

        public void LoadDocument(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            document = ms.ToArray();
            info.Text = $"PDF-Dokument ({document.Length:N0} Bytes)";
        }

        public void LoadDocument(string fileName)
        {
            using var fs = File.OpenRead(fileName);
            LoadDocument(fs);
        }

        public void CloseDocument()
        {
            document = Array.Empty<byte>();
            info.Text = string.Empty;
        }
    }
}
