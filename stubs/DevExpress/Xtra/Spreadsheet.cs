// Stand-in for the DevExpress spreadsheet (DevExpress.Spreadsheet, DevExpress.XtraSpreadsheet, .Services): only the members Elledex calls.
// Workbooks keep cell values and formulas in memory (.xlsx read/write, no formatting); the control shows no grid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace DevExpress.Spreadsheet
{
    /// <summary>
    /// Workbook reads and writes .xlsx through XlsxPackage, which holds each sheet as a map from
    /// cell reference to Cell, ordered by row and then column. The control only loads a workbook
    /// and prints each sheet's count of filled cells.
    /// </summary>
    public enum DocumentFormat { Undefined, Xlsx, Xls, Xlsm, Xltx, Xltm, Csv, Text, OpenXml = Xlsx }

    /// <summary>The value of a cell (text, number, date or bool).</summary>
    public partial class CellValue
    {
        public CellValue(object value) { Value = value; }

        public object Value { get; }
        public bool IsEmpty => Value == null || (Value is string s && s.Length == 0);
        public bool IsNumeric => Value is double;

        public static implicit operator CellValue(string value) => new CellValue(value);
        public static implicit operator CellValue(double value) => new CellValue(value);
        public static implicit operator CellValue(int value) => new CellValue((double)value);
        public static implicit operator CellValue(decimal value) => new CellValue((double)value);
        public static implicit operator CellValue(bool value) => new CellValue(value);
        public static implicit operator CellValue(DateTime value) => new CellValue(value);

        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.CurrentCulture);
    }

    public partial class Cell
    {
        internal Cell(string reference) { Reference = reference; }

        public string Reference { get; }
        public CellValue Value { get; set; } = new CellValue(null);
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

    /// <summary>The cells of a worksheet by reference ("A1").</summary>
    public partial class CellCollection : IEnumerable<Cell>
    {
        private readonly SortedDictionary<string, Cell> cells = new SortedDictionary<string, Cell>(XlsxPackage.ReferenceComparer);

        public Cell this[string reference]
        {
            get
            {
                reference = reference.ToUpperInvariant();
                if (!cells.TryGetValue(reference, out var cell)) cells[reference] = cell = new Cell(reference);
                return cell;
            }
        }

        public Cell this[int row, int column] => this[XlsxPackage.Reference(row, column)];

        public IEnumerator<Cell> GetEnumerator() => cells.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Worksheet
    {
        public string Name { get; set; }
        public CellCollection Cells { get; } = new CellCollection();

        public Cell this[string reference] => Cells[reference];

        /// <summary>
        /// Returns only the cells that hold a value or a formula, not the whole rectangle that
        /// spans them as DevExpress does. Count() on this range therefore counts filled cells, not
        /// the area of the used block.
        /// </summary>
        public CellRange GetUsedRange() => new CellRange(Cells.Where(c => !c.Value.IsEmpty || c.HasFormula));
    }

    public partial class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();

        public int Count => sheets.Count;
        public Worksheet this[int index] => sheets[index];
        public Worksheet this[string name] => sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public Worksheet Add() => Add("Sheet" + (sheets.Count + 1));

        public Worksheet Add(string name)
        {
            var sheet = new Worksheet { Name = name };
            sheets.Add(sheet);
            return sheet;
        }

        public void Remove(Worksheet sheet) => sheets.Remove(sheet);

        internal void Clear() => sheets.Clear();

        public IEnumerator<Worksheet> GetEnumerator() => sheets.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A workbook held in memory; .xlsx files are read and written (cell values and formulas only, no formatting).</summary>
    public partial class Workbook : IDisposable
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public WorksheetCollection Worksheets { get; } = new WorksheetCollection();
        public WorksheetCollection Sheets => Worksheets;

        /// <summary>
        /// The service is stored and never read, so adding one changes nothing here, while
        /// DevExpress uses it in place of the workbook's own service.
        /// </summary>
        public void AddService(Type serviceType, object service) => services[serviceType] = service;

        public bool LoadDocument(string fileName)
        {
            using var stream = File.OpenRead(fileName);
            return LoadDocument(stream, DocumentFormat.Xlsx);
        }

        /// <summary>
        /// The format argument is ignored and the stream is always read as .xlsx, unlike
        /// DevExpress, which loads the format it is given.
        /// </summary>
        public bool LoadDocument(Stream stream, DocumentFormat format)
        {
            Worksheets.Clear();
            XlsxPackage.Read(this, stream);
            if (Worksheets.Count == 0) Worksheets.Add("Sheet1");
            return true;
        }

        public void SaveDocument(string fileName) => SaveDocument(fileName, DocumentFormat.Xlsx);

        public void SaveDocument(string fileName, DocumentFormat format)
        {
            using var stream = File.Create(fileName);
            SaveDocument(stream, format);
        }

        /// <summary>
        /// The format is ignored here too, so a Csv or Xls request still writes an .xlsx package,
        /// unlike DevExpress, which writes the requested format.
        /// </summary>
        public void SaveDocument(Stream stream, DocumentFormat format)
        {
            if (Worksheets.Count == 0) Worksheets.Add("Sheet1");
            XlsxPackage.Write(this, stream);
        }

        public void ExportToPdf(string fileName) => ExportToPdf(fileName, new DevExpress.XtraPrinting.PdfExportOptions());

        /// <summary>
        /// The PDF holds only plain text: each sheet's name, then one tab-separated line of values
        /// per row, then a blank line. DevExpress instead prints the laid-out sheets.
        /// </summary>
        public void ExportToPdf(string fileName, DevExpress.XtraPrinting.PdfExportOptions options)
        {
            var lines = new List<string>();
            foreach (var sheet in Worksheets)
            {
                lines.Add(sheet.Name);
                foreach (var row in sheet.Cells.Where(c => !c.Value.IsEmpty).GroupBy(c => XlsxPackage.RowOf(c.Reference)).OrderBy(g => g.Key))
                    lines.Add(string.Join("\t", row.Select(c => c.Value.ToString())));
                lines.Add(string.Empty);
            }
            using var stream = File.Create(fileName);
            DevExpress.XtraPrinting.SimplePdfWriter.Write(stream, string.Join(Environment.NewLine, lines), options);
        }

        public void Dispose() { }
    }

    /// <summary>Minimal .xlsx (SpreadsheetML) reading and writing.</summary>
    internal static class XlsxPackage
    {
        private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        public static readonly IComparer<string> ReferenceComparer = Comparer<string>.Create((a, b) =>
        {
            int r = RowOf(a).CompareTo(RowOf(b));
            return r != 0 ? r : ColumnOf(a).CompareTo(ColumnOf(b));
        });

        public static int RowOf(string reference)
        {
            string digits = new string(reference.SkipWhile(char.IsLetter).ToArray());
            return int.TryParse(digits, out int row) ? row : 0;
        }

        public static int ColumnOf(string reference)
        {
            int column = 0;
            foreach (char c in reference.TakeWhile(char.IsLetter)) column = column * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            return column;
        }

        /// <summary>Reference of a zero-based row and column, e.g. (0, 0) = "A1".</summary>
        public static string Reference(int row, int column)
        {
            string letters = string.Empty;
            for (int c = column + 1; c > 0; c = (c - 1) / 26) letters = (char)('A' + (c - 1) % 26) + letters;
            return letters + (row + 1);
        }

        public static void Read(Workbook workbook, Stream stream)
        {
            using var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, true);
            XNamespace m = MainNs, r = RelNs;
            XDocument Load(string name)
            {
                var entry = zip.GetEntry(name);
                if (entry == null) return null;
                using var s = entry.Open();
                return XDocument.Load(s);
            }
            var shared = Load("xl/sharedStrings.xml")?.Root.Elements(m + "si").Select(si => string.Concat(si.Descendants(m + "t").Select(t => t.Value))).ToList() ?? new List<string>();
            var rels = Load("xl/_rels/workbook.xml.rels")?.Root.Elements().ToDictionary(e => (string)e.Attribute("Id"), e => (string)e.Attribute("Target")) ?? new Dictionary<string, string>();
            var wb = Load("xl/workbook.xml");
            if (wb == null) return;
            foreach (var sheetElement in wb.Descendants(m + "sheet"))
            {
                var sheet = workbook.Worksheets.Add((string)sheetElement.Attribute("name"));
                string id = (string)sheetElement.Attribute(r + "id");
                if (id == null || !rels.TryGetValue(id, out var target)) continue;
                target = target.TrimStart('/');
                var xml = Load(target.StartsWith("xl/") ? target : "xl/" + target);
                if (xml == null) continue;
                foreach (var c in xml.Descendants(m + "c"))
                {
                    string reference = (string)c.Attribute("r");
                    if (reference == null) continue;
                    string type = (string)c.Attribute("t");
                    string v = (string)c.Element(m + "v");
                    var cell = sheet.Cells[reference];
                    cell.Formula = (string)c.Element(m + "f") ?? string.Empty;
                    switch (type)
                    {
                        case "s": cell.Value = int.TryParse(v, out int i) && i < shared.Count ? shared[i] : v; break;
                        case "inlineStr": cell.Value = string.Concat(c.Descendants(m + "t").Select(t => t.Value)); break;
                        case "str": cell.Value = v; break;
                        case "b": cell.Value = v == "1"; break;
                        default:
                            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) cell.Value = d;
                            else if (v != null) cell.Value = v;
                            break;
                    }
                }
            }
        }

        public static void Write(Workbook workbook, Stream stream)
        {
            using var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true);
            void Add(string name, string content)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(content);
            }
            var sheets = workbook.Worksheets.ToList();
            var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            var wbRels = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            var wbSheets = new StringBuilder();
            for (int i = 0; i < sheets.Count; i++)
            {
                types.Append($"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                wbRels.Append($"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>");
                wbSheets.Append($"<sheet name=\"{Escape(sheets[i].Name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>");
                var data = new StringBuilder();
                foreach (var row in sheets[i].Cells.Where(c => !c.Value.IsEmpty || c.HasFormula).GroupBy(c => RowOf(c.Reference)).OrderBy(g => g.Key))
                {
                    data.Append($"<row r=\"{row.Key}\">");
                    foreach (var cell in row)
                    {
                        string formula = cell.HasFormula ? $"<f>{Escape(cell.Formula)}</f>" : string.Empty;
                        switch (cell.Value.Value)
                        {
                            case double d: data.Append($"<c r=\"{cell.Reference}\">{formula}<v>{d.ToString("R", CultureInfo.InvariantCulture)}</v></c>"); break;
                            case bool b: data.Append($"<c r=\"{cell.Reference}\" t=\"b\">{formula}<v>{(b ? 1 : 0)}</v></c>"); break;
                            // A DateTime is stored as its OLE date number with no number format,
                            // so reading the file back gives a double, not a date.
                            case DateTime dt: data.Append($"<c r=\"{cell.Reference}\">{formula}<v>{dt.ToOADate().ToString("R", CultureInfo.InvariantCulture)}</v></c>"); break;
                            default: data.Append($"<c r=\"{cell.Reference}\" t=\"inlineStr\">{formula}<is><t xml:space=\"preserve\">{Escape(cell.Value.ToString())}</t></is></c>"); break;
                        }
                    }
                    data.Append("</row>");
                }
                Add($"xl/worksheets/sheet{i + 1}.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"{MainNs}\"><sheetData>{data}</sheetData></worksheet>");
            }
            types.Append("</Types>");
            wbRels.Append("</Relationships>");
            Add("[Content_Types].xml", types.ToString());
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Add("xl/_rels/workbook.xml.rels", wbRels.ToString());
            Add("xl/workbook.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"{MainNs}\" xmlns:r=\"{RelNs}\"><sheets>{wbSheets}</sheets></workbook>");
        }

        private static string Escape(string s) => System.Security.SecurityElement.Escape(s ?? string.Empty);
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

    /// <summary>Shows a workbook. Cells are not displayed; the control lists the sheets and their cell counts.</summary>
    public partial class SpreadsheetControl : UserControl
    {
        private readonly Label info = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public SpreadsheetControl()
        {
            Controls.Add(info);
        }

        public Workbook Document { get; } = new Workbook();
        /// <summary>
        /// Only stored: no code in this control reads it, while the DevExpress control blocks
        /// editing when it is set.
        /// </summary>
        public bool ReadOnly { get; set; }

        public bool LoadDocument(Stream stream, DocumentFormat format)
        {
            Document.LoadDocument(stream, format);
            ShowInfo();
            return true;
        }

        private void ShowInfo() =>
            info.Text = string.Join(Environment.NewLine, Document.Worksheets.Select(w => $"{w.Name}: {w.GetUsedRange().Count()} Zellen"));

        public bool LoadDocument(string fileName)
        {
            Document.LoadDocument(fileName);
            ShowInfo();
            return true;
        }
    }
}
