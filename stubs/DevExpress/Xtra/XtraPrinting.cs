// Stand-in for DevExpress printing/export options (DevExpress.XtraPrinting): only the members Elledex calls.
// PDF export writes a plain text-only PDF; there is no layout engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DevExpress.XtraPrinting
{
    public enum ExportTarget { Xls, Xlsx, Html, Mht, Pdf, Text, Csv, Rtf, Image, Docx }

    public enum PdfACompatibility { None, PdfA1b, PdfA2b, PdfA3b, PdfA3a, PdfA2a, PdfA1a }

    public enum PdfJpegImageQuality { Lowest, Low, Medium, High, Highest }

    public enum TextExportMode { Value, Text }

    public abstract partial class ExportOptionsBase { }

    public partial class PdfDocumentOptions
    {
        public string Application { get; set; }
        public string Author { get; set; }
        public string Subject { get; set; }
        public string Title { get; set; }
    }

    public partial class PdfExportOptions : ExportOptionsBase
    {
        /// <summary>
        /// SimplePdfWriter reads only DocumentOptions from these options, so PdfACompatibility,
        /// ImageQuality and ConvertImagesToJpeg are stored here but never change the written file;
        /// in DevExpress these settings shape the exported PDF, for example its PDF/A conformance
        /// and how images are compressed.
        /// </summary>
        public PdfACompatibility PdfACompatibility { get; set; }
        public PdfJpegImageQuality ImageQuality { get; set; } = PdfJpegImageQuality.Highest;
        public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
        public bool ConvertImagesToJpeg { get; set; } = true;
    }

    public partial class TextExportOptionsBase : ExportOptionsBase
    {
        public string Separator { get; set; } = "\t";
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public TextExportMode TextExportMode { get; set; } = TextExportMode.Text;
        public bool QuoteStringsWithSeparators { get; set; } = true;
    }

    public partial class CsvExportOptions : TextExportOptionsBase
    {
        public CsvExportOptions() { Separator = ","; }
    }

    public partial class CsvExportOptionsEx : CsvExportOptions { }

    /// <summary>Writes a minimal PDF 1.4 file showing text lines on A4 pages (Helvetica 10pt).</summary>
    public static class SimplePdfWriter
    {
        public static void Write(Stream stream, string text, PdfExportOptions options)
        {
            const int linesPerPage = 70;
            var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\f', '\n').Split('\n')
                .SelectMany(l => Wrap(l, 95)).ToList();
            if (lines.Count == 0) lines.Add(string.Empty);
            var pages = new List<List<string>>();
            for (int i = 0; i < lines.Count; i += linesPerPage) pages.Add(lines.Skip(i).Take(linesPerPage).ToList());

            var latin1 = Encoding.GetEncoding(28591);
            var objects = new List<string>();
            int pageCount = pages.Count;
            // 1: catalog, 2: pages, 3: font, 4: info, then per page: page object + content object
            var kids = string.Join(" ", Enumerable.Range(0, pageCount).Select(p => $"{5 + p * 2} 0 R"));
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add($"<< /Type /Pages /Kids [{kids}] /Count {pageCount} >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            var doc = options?.DocumentOptions;
            objects.Add($"<< /Title ({Escape(doc?.Title)}) /Subject ({Escape(doc?.Subject)}) /Creator ({Escape(doc?.Application)}) /Author ({Escape(doc?.Author)}) >>");
            for (int p = 0; p < pageCount; p++)
            {
                var content = new StringBuilder("BT /F1 10 Tf 12 TL 50 800 Td\n");
                foreach (var line in pages[p]) content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {6 + p * 2} 0 R >>");
                objects.Add($"<< /Length {latin1.GetByteCount(content.ToString())} >>\nstream\n{content}\nendstream");
            }

            var output = new MemoryStream();
            void Put(string s) { var b = latin1.GetBytes(s); output.Write(b, 0, b.Length); }
            Put("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(output.Position);
                Put($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            long xref = output.Position;
            Put($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) Put($"{o:D10} 00000 n \n");
            Put($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 4 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            output.Position = 0;
            output.CopyTo(stream);
        }

        private static IEnumerable<string> Wrap(string line, int width)
        {
            if (line.Length <= width) { yield return line; yield break; }
            for (int i = 0; i < line.Length; i += width) yield return line.Substring(i, Math.Min(width, line.Length - i));
        }

        private static string Escape(string s) =>
            (s ?? string.Empty).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\t", "    ");
    }
}
