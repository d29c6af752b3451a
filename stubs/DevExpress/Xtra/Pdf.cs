// Stand-in for DevExpress PDF processing and viewing (DevExpress.Pdf, DevExpress.XtraPdfViewer): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.Pdf
{
    /// <summary>
    /// Builds a PDF from other PDF files. TODO(issue 3): pages are not merged; SaveDocument writes the first appended document.
    /// </summary>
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

        public void SaveDocument(string path, bool detachStream)
        {
            string first = documents.FirstOrDefault(File.Exists);
            if (first == null) return;
            if (!string.Equals(Path.GetFullPath(first), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                File.Copy(first, path, true);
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

    /// <summary>Shows a PDF document. TODO(issue 3): pages are not rendered; the control shows the document size.</summary>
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
