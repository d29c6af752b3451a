// Stand-in for the DevExpress rich-text document API (DevExpress.XtraRichEdit.API.Native, DevExpress.Office, DevExpress.Drawing):
// only the members Elledex calls. A document is backed by a plain string; RTF or HTML that was loaded is kept as-is
// until the text is edited through the API. Fields are written into the text as "{CODE ...}". The ranges and positions
// the document hands out move with the edits before them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;

namespace DevExpress.Drawing
{
    public enum DXFontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

    /// <summary>An image (wraps a System.Drawing image).</summary>
    public partial class DXImage : IDisposable
    {
        public DXImage(Image image) { NativeImage = image; }

        public Image NativeImage { get; }
        public Size Size => NativeImage?.Size ?? Size.Empty;
        public int Width => Size.Width;
        public int Height => Size.Height;

        public static DXImage FromImage(Image image) => new DXImage(image);

        public static implicit operator Image(DXImage image) => image?.NativeImage;

        public static explicit operator DXImage(Image image) => image == null ? null : new DXImage(image);

        public void Dispose() => NativeImage?.Dispose();
    }
}

namespace DevExpress.Drawing.Printing
{
    public enum DXPaperKind { Custom = 0, Letter = 1, Legal = 5, A3 = 8, A4 = 9, A5 = 11 }
}

namespace DevExpress.Office
{
    public enum DocumentUnit { Document, Inch, Millimeter, Centimeter, Point }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    using DevExpress.Drawing.Printing;

    [Flags]
    public enum SearchOptions { None = 0, CaseSensitive = 1, WholeWord = 2 }

    public enum TableLayoutType { Autofit, Fixed }

    public enum WidthType { None, Auto, FiftiethsOfPercent, Fixed }

    /// <summary>A character offset in a document.</summary>
    public partial class DocumentPosition : IComparable<DocumentPosition>
    {
        public DocumentPosition(int offset) { Offset = offset; }

        internal int Offset { get; set; }


        public int CompareTo(DocumentPosition other) => Offset.CompareTo(other?.Offset ?? 0);

        public override string ToString() => Offset.ToString();
    }

    /// <summary>A range [Start, End) of a document.</summary>
    public partial class DocumentRange
    {
        public DocumentRange(int start, int length)
        {
            Start = new DocumentPosition(start);
            End = new DocumentPosition(start + Math.Max(0, length));
        }

        public DocumentPosition Start { get; }
        public DocumentPosition End { get; }
        public int Length => End.Offset - Start.Offset;

        public bool Contains(DocumentPosition position) => position != null && position.Offset >= Start.Offset && position.Offset <= End.Offset;
    }

    public partial class CharacterProperties
    {
        public string FontName { get; set; } = "Calibri";
        public float? FontSize { get; set; } = 11;
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public Color? ForeColor { get; set; }
    }

    public partial class DocumentProperties
    {
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string Author { get; set; }
        public string Title { get; set; }
        public string Subject { get; set; }
    }

    /// <summary>User-defined document properties by name.</summary>
    public partial class DocumentCustomProperties
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get => values.TryGetValue(name, out var v) ? v : null;
            set => values[name] = value;
        }

        public int Count => values.Count;
        public IEnumerable<string> Names => values.Keys;
        public void Remove(string name) => values.Remove(name);
    }

    /// <summary>A field: its code (CodeRange, without braces) and its whole range (Range, with braces).</summary>
    public partial class Field
    {
        internal Field(DocumentRange range, DocumentRange codeRange)
        {
            Range = range;
            CodeRange = codeRange;
        }

        public DocumentRange Range { get; }
        public DocumentRange CodeRange { get; }

        /// <summary>
        /// Empty in this stub, unlike DevExpress, which recalculates the field's result; a field
        /// here stays as its "{CODE ...}" text until Document.UpdateAllFields replaces it.
        /// </summary>
        public void Update() { }
    }

    /// <summary>The fields of a document, found in its text as "{CODE ...}" with CODE in capitals.</summary>
    public partial class FieldCollection : IEnumerable<Field>
    {
        private static readonly Regex FieldPattern = new Regex(@"\{\s*([A-Z][A-Z]+\b[^{}]*)\}", RegexOptions.Compiled);
        private readonly Document document;

        internal FieldCollection(Document document) { this.document = document; }

        private List<Field> Parse() =>
            FieldPattern.Matches(document.Text).Cast<Match>()
                .Select(m => new Field(document.Track(new DocumentRange(m.Index, m.Length)), document.Track(new DocumentRange(m.Groups[1].Index, m.Groups[1].Length))))
                .ToList();

        public int Count => Parse().Count;

        public Field this[int index] => Parse()[index];

        /// <summary>Inserts a field with the given code at the position.</summary>
        public Field Create(DocumentPosition position, string code)
        {
            var range = document.InsertText(position, "{" + code + "}");
            return new Field(range, document.Track(new DocumentRange(range.Start.Offset + 1, code.Length)));
        }

        public Field Create(DocumentRange range, string code) => Create(range.Start, code);

        /// <summary>
        /// Does nothing here, unlike DevExpress, where updating the collection recalculates every
        /// field's result; only Document.UpdateAllFields fills in DOCPROPERTY and MERGEFIELD values
        /// in this stub.
        /// </summary>
        public void Update() { }

        public IEnumerator<Field> GetEnumerator() => Parse().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Paragraph
    {
        internal Paragraph(DocumentRange range) { Range = range; }

        public DocumentRange Range { get; }
    }

    /// <summary>The paragraphs of a document (text lines separated by line breaks).</summary>
    public partial class ParagraphCollection : IEnumerable<Paragraph>
    {
        private readonly Document document;

        internal ParagraphCollection(Document document) { this.document = document; }

        private List<Paragraph> Parse()
        {
            var list = new List<Paragraph>();
            string text = document.Text;
            int start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '\n')
                {
                    int end = i > start && text[i - 1] == '\r' ? i - 1 : i;
                    list.Add(new Paragraph(document.Track(new DocumentRange(start, end - start))));
                    start = i + 1;
                }
            }
            return list;
        }

        public int Count => Parse().Count;

        public Paragraph this[int index] => Parse()[index];

        /// <summary>Adds an empty paragraph at the end of the document.</summary>
        public Paragraph Append()
        {
            document.AppendText(Environment.NewLine);
            return new Paragraph(document.Track(new DocumentRange(document.Length, 0)));
        }

        public Paragraph Insert(DocumentPosition position)
        {
            var range = document.InsertText(position, Environment.NewLine);
            return new Paragraph(document.Track(new DocumentRange(range.End.Offset, 0)));
        }

        public IEnumerator<Paragraph> GetEnumerator() => Parse().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Page settings of a section; sizes in document units (1/300 inch).</summary>
    public partial class SectionPage
    {
        private DXPaperKind paperKind = DXPaperKind.A4;

        public DXPaperKind PaperKind
        {
            get => paperKind;
            // Only A4 and Letter reset Width and Height; setting A3, A5, Legal or Custom keeps the
            // previous size, unlike DevExpress, which applies the page size of the chosen paper
            // kind.
            set
            {
                paperKind = value;
                if (value == DXPaperKind.A4) { Width = 2480f; Height = 3508f; }
                else if (value == DXPaperKind.Letter) { Width = 2550f; Height = 3300f; }
            }
        }

        public float Width { get; set; } = 2480f;
        public float Height { get; set; } = 3508f;
    }

    public partial class SectionMargins
    {
        public float Left { get; set; } = 300f;
        public float Right { get; set; } = 300f;
        public float Top { get; set; } = 300f;
        public float Bottom { get; set; } = 300f;
    }

    public partial class Section
    {
        public SectionPage Page { get; } = new SectionPage();
        public SectionMargins Margins { get; } = new SectionMargins();
    }

    public partial class SectionCollection : Collection<Section> { }

    /// <summary>Where an inserted image comes from.</summary>
    public partial class DocumentImageSource
    {
        private DocumentImageSource(Image image) { Image = image; }

        public Image Image { get; }

        public static DocumentImageSource FromFile(string fileName) => new DocumentImageSource(Image.FromFile(fileName));

        public static DocumentImageSource FromImage(Image image) => new DocumentImageSource(image);

        public static DocumentImageSource FromStream(Stream stream) => new DocumentImageSource(Image.FromStream(stream));
    }

    /// <summary>An image in a document; sizes in document units (1/300 inch).</summary>
    public partial class DocumentImage
    {
        internal DocumentImage(Image image, DocumentPosition position)
        {
            Image = image;
            Position = position;
            float dpiX = image.HorizontalResolution > 0 ? image.HorizontalResolution : 96f;
            float dpiY = image.VerticalResolution > 0 ? image.VerticalResolution : 96f;
            OriginalSize = new SizeF(image.Width * 300f / dpiX, image.Height * 300f / dpiY);
        }

        public Image Image { get; }
        public DocumentPosition Position { get; }
        public SizeF OriginalSize { get; }
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public SizeF Size => new SizeF(OriginalSize.Width * ScaleX, OriginalSize.Height * ScaleY);
    }

    public partial class DocumentImageCollection : Collection<DocumentImage>
    {
        private readonly Document document;

        internal DocumentImageCollection(Document document) { this.document = document; }

        public DocumentImage Append(DocumentImageSource source) => Insert(document.Range.End, source.Image);

        /// <summary>
        /// The image is only added to this list and never put into the text, so Length, Paragraphs
        /// and every handed-out position and range stay where they are. In DevExpress an inline
        /// picture takes a character position in the document, so positions after it would move.
        /// </summary>
        public DocumentImage Insert(DocumentPosition position, Image image)
        {
            var item = new DocumentImage(image, position);
            Add(item);
            document.RaiseContentChanged();
            return item;
        }

        public DocumentImage Insert(DocumentPosition position, DocumentImageSource source) => Insert(position, source.Image);
    }

    public partial class Table
    {
        public TableLayoutType TableLayout { get; set; }
        public WidthType PreferredWidthType { get; set; }
        public float PreferredWidth { get; set; }
        public DocumentRange Range { get; internal set; }
    }

    public partial class TableCollection : Collection<Table> { }

    /// <summary>A rich-text document held in memory.</summary>
    public partial class Document
    {
        private string text = string.Empty;
        private string rtf;
        private string html;
        private DocumentRange selection = new DocumentRange(0, 0);
        private DocumentPosition caret = new DocumentPosition(0);
        private int updateCount;
        private bool changedInUpdate;

        public Document()
        {
            Fields = new FieldCollection(this);
            Paragraphs = new ParagraphCollection(this);
            Images = new DocumentImageCollection(this);
            Sections.Add(new Section());
        }

        public FieldCollection Fields { get; }
        public ParagraphCollection Paragraphs { get; }
        public DocumentImageCollection Images { get; }
        public SectionCollection Sections { get; } = new SectionCollection();
        public TableCollection Tables { get; } = new TableCollection();
        public CharacterProperties DefaultCharacterProperties { get; } = new CharacterProperties();
        public DocumentProperties DocumentProperties { get; } = new DocumentProperties { Created = DateTime.Now, Modified = DateTime.Now };
        public DocumentCustomProperties CustomProperties { get; } = new DocumentCustomProperties();
        /// <summary>
        /// Stored but never read: image sizes, page sizes and margins here are always in 1/300 inch
        /// whatever the unit is. DevExpress converts those values to the chosen unit.
        /// </summary>
        public DevExpress.Office.DocumentUnit Unit { get; set; }

        public event EventHandler ContentChanged;

        internal void RaiseContentChanged()
        {
            DocumentProperties.Modified = DateTime.Now;
            if (updateCount > 0) { changedInUpdate = true; return; }
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public string Text
        {
            get => text;
            set
            {
                text = value ?? string.Empty;
                rtf = null;
                html = null;
                // Tables are never built from plain text or RTF here, so a document loaded as RTF
                // or .docx always has an empty Tables collection, unlike DevExpress, which lists
                // the tables in the content.
                Tables.Clear();
                ClampSelection();
                RaiseContentChanged();
            }
        }

        /// <summary>The RTF of the document: the loaded RTF while the text is unchanged, otherwise RTF built from the text.</summary>
        public string RtfText
        {
            get => rtf ?? RtfConverter.FromPlainText(text, DefaultCharacterProperties);
            set
            {
                text = RtfConverter.ToPlainText(value);
                rtf = value;
                html = null;
                Tables.Clear();
                ClampSelection();
                RaiseContentChanged();
            }
        }

        /// <summary>The HTML of the document: the loaded HTML while the text is unchanged, otherwise HTML built from the text.</summary>
        public string HtmlText
        {
            get => html ?? HtmlConverter.FromPlainText(text);
            set
            {
                text = HtmlConverter.ToPlainText(value);
                html = value;
                rtf = null;
                Tables.Clear();
                int tables = Regex.Matches(value ?? string.Empty, "<table", RegexOptions.IgnoreCase).Count;
                // Each table found in the HTML gets a Table whose Range is the whole document, not
                // its own cells, and whose layout and width settings are not read from the markup,
                // unlike DevExpress.
                for (int i = 0; i < tables; i++) Tables.Add(new Table { Range = Range });
                ClampSelection();
                RaiseContentChanged();
            }
        }

        public int Length => text.Length;

        public DocumentRange Range => new DocumentRange(0, text.Length);

        public DocumentRange Selection
        {
            get => selection;
            set
            {
                selection = value ?? new DocumentRange(0, 0);
                ClampSelection();
            }
        }

        public DocumentPosition CaretPosition
        {
            get => caret;
            set
            {
                caret = value ?? new DocumentPosition(0);
                selection = new DocumentRange(Math.Min(caret.Offset, text.Length), 0);
            }
        }

        private void ClampSelection()
        {
            int start = Math.Min(selection.Start.Offset, text.Length);
            int end = Math.Min(selection.End.Offset, text.Length);
            selection = new DocumentRange(start, end - start);
            if (caret.Offset > text.Length) caret = new DocumentPosition(text.Length);
        }


        public DocumentRange CreateRange(int start, int length) => Track(new DocumentRange(start, length));

        public DocumentRange CreateRange(DocumentPosition start, int length) => Track(new DocumentRange(start.Offset, length));

        // The positions handed out (weakly held): each edit moves those after it.
        private readonly List<WeakReference<DocumentPosition>> positions = new List<WeakReference<DocumentPosition>>();
        private int prunePositionsAt = 64;

        internal DocumentRange Track(DocumentRange range)
        {
            if (positions.Count >= prunePositionsAt)
            {
                positions.RemoveAll(w => !w.TryGetTarget(out _));
                prunePositionsAt = Math.Max(64, positions.Count * 2);
            }
            positions.Add(new WeakReference<DocumentPosition>(range.Start));
            positions.Add(new WeakReference<DocumentPosition>(range.End));
            return range;
        }

        public string GetText(DocumentRange range)
        {
            if (range == null) return string.Empty;
            int start = Math.Max(0, Math.Min(range.Start.Offset, text.Length));
            int end = Math.Max(start, Math.Min(range.End.Offset, text.Length));
            return text.Substring(start, end - start);
        }

        private void SetTextKeepingSelection(string newText, int changeAt, int removed, int inserted)
        {
            text = newText;
            rtf = null;
            html = null;
            int Shift(int p) => p <= changeAt ? p : Math.Max(changeAt, p - removed) + inserted;
            int s = Shift(selection.Start.Offset);
            int e = Shift(selection.End.Offset);
            selection = new DocumentRange(s, e - s);
            caret = new DocumentPosition(Shift(caret.Offset));
            // Handed-out positions at an insertion point move behind the inserted text; at a deletion they stay.
            foreach (var reference in positions)
            {
                if (reference.TryGetTarget(out var position) && (position.Offset > changeAt || position.Offset == changeAt && removed == 0))
                    position.Offset = Math.Max(changeAt, position.Offset - removed) + inserted;
            }
            ClampSelection();
            RaiseContentChanged();
        }

        public DocumentRange InsertText(DocumentPosition position, string value)
        {
            value ??= string.Empty;
            int at = Math.Max(0, Math.Min(position?.Offset ?? text.Length, text.Length));
            SetTextKeepingSelection(text.Insert(at, value), at, 0, value.Length);
            return Track(new DocumentRange(at, value.Length));
        }

        public DocumentRange AppendText(string value) => InsertText(new DocumentPosition(text.Length), value);

        public void Delete(DocumentRange range)
        {
            if (range == null || range.Length == 0) return;
            int start = Math.Max(0, Math.Min(range.Start.Offset, text.Length));
            int length = Math.Min(range.Length, text.Length - start);
            SetTextKeepingSelection(text.Remove(start, length), start, length, 0);
        }

        public void Replace(DocumentRange range, string value)
        {
            if (range == null) return;
            value ??= string.Empty;
            int start = Math.Max(0, Math.Min(range.Start.Offset, text.Length));
            int length = Math.Min(range.Length, text.Length - start);
            SetTextKeepingSelection(text.Remove(start, length).Insert(start, value), start, length, value.Length);
            if (selection.Start.Offset == start) selection = new DocumentRange(start, value.Length);
        }

        public DocumentRange[] FindAll(string value, SearchOptions options)
        {
            if (string.IsNullOrEmpty(value)) return Array.Empty<DocumentRange>();
            string pattern = Regex.Escape(value);
            if ((options & SearchOptions.WholeWord) != 0) pattern = @"(?<!\w)" + pattern + @"(?!\w)";
            var regexOptions = (options & SearchOptions.CaseSensitive) != 0 ? RegexOptions.None : RegexOptions.IgnoreCase;
            return Regex.Matches(text, pattern, regexOptions).Cast<Match>().Select(m => Track(new DocumentRange(m.Index, m.Length))).ToArray();
        }

        public DocumentRange[] FindAll(Regex regex) => regex.Matches(text).Cast<Match>().Select(m => Track(new DocumentRange(m.Index, m.Length))).ToArray();

        /// <summary>Replaces every match and returns how many were replaced.</summary>
        public int ReplaceAll(string find, string replaceWith, SearchOptions options)
        {
            var found = FindAll(find, options);
            for (int i = found.Length - 1; i >= 0; i--) Replace(found[i], replaceWith);
            return found.Length;
        }

        public void BeginUpdate() => updateCount++;

        public void EndUpdate()
        {
            if (updateCount > 0) updateCount--;
            if (updateCount == 0 && changedInUpdate)
            {
                changedInUpdate = false;
                ContentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static readonly Regex ValueFieldPattern = new Regex(@"\{\s*(DOCPROPERTY|MERGEFIELD)\s+""?([^""}\s\\]+)""?[^}]*\}", RegexOptions.IgnoreCase);

        /// <summary>The record whose values the MERGEFIELD fields show (the current record of a mail merge), or null.</summary>
        internal object MailMergeRecord { get; set; }

        /// <summary>Puts each DOCPROPERTY field's custom document property and each MERGEFIELD's value of the current
        /// mail-merge record in place of the field (the stand-in keeps no field code beside a result); a field without a
        /// value (no such property, no current record) stays.</summary>
        public void UpdateAllFields()
        {
            BeginUpdate();
            foreach (var field in ValueFieldPattern.Matches(text).Cast<Match>().Reverse())
            {
                string name = field.Groups[2].Value, value;
                if (field.Groups[1].Value.Equals("MERGEFIELD", StringComparison.OrdinalIgnoreCase))
                    value = MailMergeRecord == null ? null : Convert.ToString(RichEditCore.GetValue(MailMergeRecord, name));
                else
                    value = CustomProperties.Names.Contains(name, StringComparer.OrdinalIgnoreCase) ? Convert.ToString(CustomProperties[name]) : null;
                if (value != null) Replace(new DocumentRange(field.Index, field.Length), value);
            }
            EndUpdate();
        }

        public void LoadDocument(string fileName) => LoadDocument(fileName, DocumentFormatDetector.FromFileName(fileName));

        public void LoadDocument(string fileName, DocumentFormat format)
        {
            using var stream = File.OpenRead(fileName);
            LoadDocument(stream, format);
        }

        public void LoadDocument(Stream stream, DocumentFormat format) => DocumentIO.Load(this, stream, format);

        public void SaveDocument(string fileName, DocumentFormat format)
        {
            using var stream = File.Create(fileName);
            SaveDocument(stream, format);
        }

        public void SaveDocument(Stream stream, DocumentFormat format) => DocumentIO.Save(this, stream, format);

        /// <summary>Inserts the text of another document file at the position.</summary>
        public DocumentRange InsertDocumentContent(DocumentPosition position, string fileName)
        {
            var other = new Document();
            other.LoadDocument(fileName);
            return InsertText(position, other.Text);
        }

        public DocumentRange InsertDocumentContent(DocumentPosition position, string fileName, DocumentFormat format)
        {
            var other = new Document();
            other.LoadDocument(fileName, format);
            return InsertText(position, other.Text);
        }

        public DocumentRange InsertDocumentContent(DocumentPosition position, DocumentRange sourceRange) => InsertText(position, GetText(sourceRange));

        internal void CopyFrom(Document other)
        {
            text = other.text;
            rtf = other.rtf;
            html = other.html;
            ClampSelection();
            RaiseContentChanged();
        }
    }
}

namespace DevExpress.XtraRichEdit
{
    using DevExpress.XtraRichEdit.API.Native;

    public enum DocumentFormat { Undefined, PlainText, Rtf, Html, OpenXml, Mht, WordML, OpenDocument, Odt = OpenDocument, ePub, Doc, Docm, Dot, Dotm, Dotx, FlatOpc }

    internal static class DocumentFormatDetector
    {
        public static DocumentFormat FromFileName(string fileName)
        {
            switch (Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant())
            {
                case ".rtf": return DocumentFormat.Rtf;
                case ".htm":
                case ".html": return DocumentFormat.Html;
                case ".mht":
                case ".mhtml": return DocumentFormat.Mht;
                case ".docx": return DocumentFormat.OpenXml;
                case ".docm": return DocumentFormat.Docm;
                case ".dotx": return DocumentFormat.Dotx;
                case ".dotm": return DocumentFormat.Dotm;
                case ".dot": return DocumentFormat.Dot;
                case ".doc": return DocumentFormat.Doc;
                case ".odt": return DocumentFormat.OpenDocument;
                default: return DocumentFormat.PlainText;
            }
        }

        public static DocumentFormat FromContent(byte[] data)
        {
            if (data.Length >= 5 && Encoding.ASCII.GetString(data, 0, 5) == @"{\rtf") return DocumentFormat.Rtf;
            if (data.Length >= 2 && data[0] == (byte)'P' && data[1] == (byte)'K') return DocumentFormat.OpenXml;
            string head = Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 512)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (head.StartsWith("<", StringComparison.Ordinal)) return DocumentFormat.Html;
            return DocumentFormat.PlainText;
        }
    }

    /// <summary>Reads and writes documents. RTF, HTML and plain text are supported; Word (OpenXml) files go through a minimal docx reader/writer.</summary>
    internal static class DocumentIO
    {
        public static void Load(Document document, Stream stream, DocumentFormat format)
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] data = buffer.ToArray();
            if (format == DocumentFormat.Undefined) format = DocumentFormatDetector.FromContent(data);
            switch (format)
            {
                case DocumentFormat.Rtf:
                    document.RtfText = Encoding.GetEncoding(28591).GetString(data);
                    break;
                case DocumentFormat.Html:
                // MHT is read here as one UTF-8 HTML string, not unpacked as a MIME archive as
                // DevExpress does, so its MIME headers and encoded parts end up in the text.
                case DocumentFormat.Mht:
                    document.HtmlText = Encoding.UTF8.GetString(data);
                    break;
                case DocumentFormat.OpenXml:
                case DocumentFormat.Docm:
                case DocumentFormat.Dotx:
                case DocumentFormat.Dotm:
                case DocumentFormat.FlatOpc:
                    document.Text = OpenXmlText.Read(data);
                    OpenXmlText.ReadProperties(document, data);
                    break;
                // Doc, Dot, OpenDocument, WordML and ePub fall through to here. An .odt is a zip
                // file, so it goes to OpenXmlText.Read, which finds no word/document.xml and
                // yields empty text; the other formats are taken as UTF-8 plain text. DevExpress
                // parses all of these formats.
                default:
                    if (data.Length > 1 && data[0] == (byte)'P' && data[1] == (byte)'K') document.Text = OpenXmlText.Read(data);
                    else document.Text = Encoding.UTF8.GetString(data);
                    break;
            }
        }

        public static void Save(Document document, Stream stream, DocumentFormat format)
        {
            byte[] data;
            switch (format)
            {
                case DocumentFormat.Rtf:
                    data = Encoding.GetEncoding(28591).GetBytes(document.RtfText);
                    break;
                case DocumentFormat.Html:
                // MHT is saved here as plain UTF-8 HTML, not as a MIME archive as DevExpress
                // writes it.
                case DocumentFormat.Mht:
                    data = Encoding.UTF8.GetBytes(document.HtmlText);
                    break;
                case DocumentFormat.OpenXml:
                case DocumentFormat.Docm:
                case DocumentFormat.Dotx:
                case DocumentFormat.Dotm:
                    // Only text and document properties reach the .docx: formatting, images and
                    // tables are not written, and a Docm, Dotx or Dotm file gets the same plain
                    // document package as a .docx, unlike DevExpress.
                    data = OpenXmlText.Write(document.Text, document);
                    break;
                default:
                    // Doc, Dot, OpenDocument, WordML, ePub and also FlatOpc (which Load does read
                    // as OpenXml) are written here as UTF-8 plain text, unlike DevExpress, which
                    // writes each file in its own format.
                    data = Encoding.UTF8.GetBytes(document.Text);
                    break;
            }
            stream.Write(data, 0, data.Length);
        }
    }

    /// <summary>Plain text in and out of a .docx package (paragraph text, fields, document properties).</summary>
    internal static partial class OpenXmlText
    {
        private const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        public static string Read(byte[] data)
        {
            using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(data), System.IO.Compression.ZipArchiveMode.Read);
            var entry = zip.GetEntry("word/document.xml");
            if (entry == null) return string.Empty;
            using var reader = new StreamReader(entry.Open());
            var xml = System.Xml.Linq.XDocument.Parse(reader.ReadToEnd());
            System.Xml.Linq.XNamespace w = WordNs;
            var paragraphs = xml.Descendants(w + "p").Select(p =>
            {
                var sb = new StringBuilder();
                foreach (var el in p.Descendants())
                {
                    if (el.Name == w + "t") sb.Append(el.Value);
                    else if (el.Name == w + "tab") sb.Append('\t');
                    else if (el.Name == w + "br") sb.Append((string)el.Attribute(w + "type") == "page" ? '\f' : '\n');
                    else if (el.Name == w + "instrText") sb.Append('{').Append(el.Value.Trim()).Append('}');
                }
                return sb.ToString();
            });
            return string.Join(Environment.NewLine, paragraphs);
        }

        public static byte[] Write(string text, Document properties)
        {
            var ms = new MemoryStream();
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                void Add(string name, string content)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                    writer.Write(content);
                }
                Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/><Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/><Override PartName=\"/docProps/custom.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.custom-properties+xml\"/></Types>");
                Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/><Relationship Id=\"rId3\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties\" Target=\"docProps/custom.xml\"/></Relationships>");
                var body = new StringBuilder();
                foreach (var line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
                {
                    // A form feed (record separator of mail merges) becomes a page break.
                    var parts = line.Split('\f');
                    body.Append("<w:p>");
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (i > 0) body.Append("<w:r><w:br w:type=\"page\"/></w:r>");
                        string clean = new string(parts[i].Where(c => c == '\t' || c >= ' ').ToArray());
                        if (clean.Length > 0) AppendRuns(body, clean);
                    }
                    body.Append("</w:p>");
                }
                WriteProperties(zip, properties);
                Add("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"" + WordNs + "\"><w:body>" + body + "</w:body></w:document>");
            }
            return ms.ToArray();
        }
    }

    /// <summary>Conversion between plain text and RTF (text only; formatting is not interpreted).</summary>
    internal static class RtfConverter
    {
        /// <summary>The code page of \'xx escapes (Windows-1252, as written by Word for Western European text).</summary>
        internal static readonly Encoding AnsiEncoding = GetAnsiEncoding();

        private static Encoding GetAnsiEncoding()
        {
            try { return Encoding.GetEncoding(1252); }
            catch (Exception) { return Encoding.GetEncoding(28591); }
        }

        public static string FromPlainText(string text, CharacterProperties font)
        {
            var sb = new StringBuilder();
            sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0 ").Append(font?.FontName ?? "Calibri").Append(";}}");
            sb.Append(@"\f0\fs").Append((int)Math.Round((font?.FontSize ?? 11) * 2)).Append(' ');
            foreach (char c in (text ?? string.Empty).Replace("\r\n", "\n"))
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '{': sb.Append(@"\{"); break;
                    case '}': sb.Append(@"\}"); break;
                    case '\n': sb.Append(@"\par ").Append(Environment.NewLine); break;
                    case '\t': sb.Append(@"\tab "); break;
                    default:
                        if (c > 127) sb.Append(@"\u").Append((int)(short)c).Append('?');
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Extracts the text of an RTF document; field instructions are kept as "{CODE}".</summary>
        public static string ToPlainText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf)) return string.Empty;
            if (!rtf.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal)) return rtf;
            var sb = new StringBuilder();
            var skipStack = new Stack<bool>();
            bool skip = false;
            int ucSkip = 1;
            int pendingSkip = 0;
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{')
                {
                    skipStack.Push(skip);
                    // destinations that hold no document text
                    if (i + 2 < rtf.Length && rtf[i + 1] == '\\' && rtf[i + 2] == '*') skip = !IsFieldInstruction(rtf, i);
                    continue;
                }
                if (c == '}')
                {
                    skip = skipStack.Count > 0 && skipStack.Pop();
                    continue;
                }
                if (c == '\\')
                {
                    if (i + 1 >= rtf.Length) break;
                    char n = rtf[i + 1];
                    if (n == '\\' || n == '{' || n == '}') { if (!skip) sb.Append(n); i++; continue; }
                    if (n == '\'')
                    {
                        if (i + 3 < rtf.Length && !skip && pendingSkip == 0)
                        {
                            int code = Convert.ToInt32(rtf.Substring(i + 2, 2), 16);
                            sb.Append(AnsiEncoding.GetString(new[] { (byte)code }));
                        }
                        else if (pendingSkip > 0) pendingSkip--;
                        i += 3;
                        continue;
                    }
                    int j = i + 1;
                    while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
                    string word = rtf.Substring(i + 1, j - i - 1);
                    int k = j;
                    if (k < rtf.Length && (rtf[k] == '-' || char.IsDigit(rtf[k]))) { k++; while (k < rtf.Length && char.IsDigit(rtf[k])) k++; }
                    string param = rtf.Substring(j, k - j);
                    if (k < rtf.Length && rtf[k] == ' ') k++;
                    i = k - 1;
                    if (word.Length == 0) { i = j; continue; }
                    switch (word)
                    {
                        case "fonttbl": case "colortbl": case "stylesheet": case "info": case "pict": case "object": case "themedata": case "datastore": case "latentstyles": case "listtable": case "listoverridetable":
                            skip = true; break;
                        case "fldinst": if (!skip) sb.Append('{'); break;
                        case "par": case "line": if (!skip) sb.Append(Environment.NewLine); break;
                        case "tab": if (!skip) sb.Append('\t'); break;
                        case "uc": int.TryParse(param, out ucSkip); break;
                        case "u":
                            if (!skip && int.TryParse(param, out int u)) sb.Append((char)(u < 0 ? u + 65536 : u));
                            pendingSkip = ucSkip;
                            break;
                    }
                    continue;
                }
                if (c == '\r' || c == '\n') continue;
                if (pendingSkip > 0) { pendingSkip--; continue; }
                if (!skip) sb.Append(c);
            }
            return CloseFieldInstructions(sb.ToString()).TrimEnd('\r', '\n');
        }

        private static bool IsFieldInstruction(string rtf, int groupStart) =>
            string.CompareOrdinal(rtf, groupStart + 3, @"\fldinst", 0, 8) == 0;

        // An instruction opened with "{" during extraction ends where its result text starts; the result is kept.
        private static string CloseFieldInstructions(string text)
        {
            var sb = new StringBuilder();
            bool open = false;
            foreach (char ch in text)
            {
                if (ch == '{') { open = true; sb.Append(ch); continue; }
                if (open && (ch == '«' || ch == '\r' || ch == '\n')) { sb.Append('}'); open = false; }
                sb.Append(ch);
            }
            if (open) sb.Append('}');
            return Regex.Replace(sb.ToString(), @"\{\s*([A-Z]+[^{}]*?)\s*\}\s*«[^»]*»", "{$1}");
        }
    }

    /// <summary>Conversion between plain text and HTML (text only).</summary>
    internal static class HtmlConverter
    {
        public static string FromPlainText(string text)
        {
            var sb = new StringBuilder("<html><body>");
            foreach (var line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
                sb.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        public static string ToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            string s = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</(p|div|tr|li|h[1-6])>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</t[dh]>", "\t", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]+>", string.Empty);
            s = Regex.Replace(s, @"[ \t]*\r?\n[ \t]*", "\n");
            s = WebUtility.HtmlDecode(s).Trim('\n', ' ');
            return s.Replace("\n", Environment.NewLine);
        }
    }
}
