// Stand-in for the DevExpress spreadsheet (DevExpress.Spreadsheet, DevExpress.XtraSpreadsheet, .Services): only the members Elledex calls.
// Plain stand-in: a workbook keeps the bytes of the loaded file and has no cells.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Undefined, Xlsx, Xls, Xlsm, Xltx, Xltm, Csv, Text, OpenXml = Xlsx }

    /// <summary>The value of a cell.</summary>
    public partial class CellValue
    {
        public CellValue(object value) { Value = value; }

        public object Value { get; }
        public bool IsEmpty => Value == null;

        public static implicit operator CellValue(string value) => new CellValue(value);
        public static implicit operator CellValue(double value) => new CellValue(value);
        public static implicit operator CellValue(DateTime value) => new CellValue(value);

        public override string ToString() => Convert.ToString(Value);
    }

    public partial class Cell
    {
        public CellValue Value { get; set; }
        public string Formula { get; set; } = string.Empty;
        public bool HasFormula => !string.IsNullOrEmpty(Formula);
    }

    public partial class CellRange : IEnumerable<Cell>
    {
        private readonly List<Cell> cells;

        public CellRange(IEnumerable<Cell> cells) { this.cells = cells.ToList(); }

        public IEnumerator<Cell> GetEnumerator() => cells.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Worksheet
    {
        public string Name { get; set; }
        internal List<Cell> Cells { get; } = new List<Cell>();

        public CellRange GetUsedRange() => new CellRange(Cells);
    }

    public partial class WorksheetCollection : List<Worksheet> { }

    /// <summary>A workbook document. TODO(issue 3): cells are not read from the file; the file bytes are kept and written back.</summary>
    public partial class Workbook : IDisposable
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private byte[] content = Array.Empty<byte>();

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();

        public void AddService(Type serviceType, object service) => services[serviceType] = service;

        public bool LoadDocument(string fileName)
        {
            content = File.ReadAllBytes(fileName);
            EnsureSheet();
            return true;
        }

        public bool LoadDocument(Stream stream, DocumentFormat format)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            content = ms.ToArray();
            EnsureSheet();
            return true;
        }

        private void EnsureSheet()
        {
            if (Worksheets.Count == 0) Worksheets.Add(new Worksheet { Name = "Sheet1" });
        }

        public void SaveDocument(Stream stream, DocumentFormat format) => stream.Write(content, 0, content.Length);

        public void SaveDocument(string fileName, DocumentFormat format) => File.WriteAllBytes(fileName, content);

        public void ExportToPdf(string fileName) => ExportToPdf(fileName, new DevExpress.XtraPrinting.PdfExportOptions());

        public void ExportToPdf(string fileName, DevExpress.XtraPrinting.PdfExportOptions options)
        {
            string text = string.Join(Environment.NewLine, Worksheets.SelectMany(w => w.Cells).Select(c => c.Value?.ToString()));
            using var stream = File.Create(fileName);
            DevExpress.XtraPrinting.SimplePdfWriter.Write(stream, text, options);
        }

        internal byte[] Content => content;

        public void Dispose() { }
    }
}

namespace DevExpress.XtraSpreadsheet.Services
{
    /// <summary>Renders charts of a workbook to images.</summary>
    public partial interface IChartImageService { }
}

namespace DevExpress.XtraSpreadsheet.Services.Implementation
{
    public partial class ChartImageService : DevExpress.XtraSpreadsheet.Services.IChartImageService { }
}

namespace DevExpress.XtraSpreadsheet
{
    using DevExpress.Spreadsheet;

    /// <summary>Shows a workbook. TODO(issue 3): cells are not displayed; the control shows the size of the loaded document.</summary>
    public partial class SpreadsheetControl : UserControl
    {
        private readonly Label info = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public SpreadsheetControl()
        {
            Controls.Add(info);
        }

        public Workbook Document { get; } = new Workbook();
        public bool ReadOnly { get; set; }

        public bool LoadDocument(Stream stream, DocumentFormat format)
        {
            Document.LoadDocument(stream, format);
            info.Text = $"Tabelle ({Document.Content.Length:N0} Bytes)";
            return true;
        }

        public bool LoadDocument(string fileName)
        {
            Document.LoadDocument(fileName);
            info.Text = Path.GetFileName(fileName);
            return true;
        }
    }
}
