// Stand-in for NetOffice Word (NetOffice.WordApi): Word does not run here. Documents are kept in memory as
// Word's text model (paragraphs end with '\r'), with ranges, find, selection, hyperlinks and mail merge settings;
// .docx files are read (text and MERGEFIELD codes); saving writes the merge fields and settings back (WordApi/Additions.word8.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi
{
    public partial class _Application : COMObject
    {
    }

    /// <summary>A Word instance with its open documents.</summary>
    public partial class Application : _Application
    {
        public Application()
        {
            Documents = new Documents(this);
        }

        public Documents Documents { get; }

        public bool Visible { get; set; }

        /// <summary>
        /// With no document open this is null in this stub, whereas Word raises an error when
        /// ActiveDocument is read.
        /// </summary>
        public Document ActiveDocument { get; internal set; }

        /// <summary>The selection in the active document; null without a document.</summary>
        public Selection Selection => ActiveDocument?.Selection;

        /// <summary>
        /// Empty in this stub; Word brings its window to the front.
        /// </summary>
        public void Activate()
        {
        }

        /// <summary>
        /// Closes every document with the given saveChanges and ends nothing else; unlike Word, an
        /// omitted argument never prompts, so unsaved documents close without saving.
        /// </summary>
        public void Quit(object saveChanges = null, object originalFormat = null, object routeDocument = null)
        {
            foreach (var doc in Documents.ToArray())
                doc.Close(saveChanges);
        }
    }

    public partial class Documents : COMObject, IEnumerable<Document>
    {
        private readonly Application _application;
        private readonly List<Document> _documents = new List<Document>();

        internal Documents(Application application)
        {
            _application = application;
        }

        public int Count => _documents.Count;

        /// <summary>
        /// A name or path that matches no document gives null here; Word raises an error for a
        /// member that does not exist.
        /// </summary>
        public Document this[object index] => index is int i ? _documents[i - 1] : _documents.FirstOrDefault(d => d.Name == Convert.ToString(index) || d.FullName == Convert.ToString(index));

        /// <summary>A new document, based on the template file when one is given.</summary>
        public Document Add(object template = null, object newTemplate = null, object documentType = null, object visible = null)
        {
            // Only template is used; newTemplate, documentType and visible are ignored, unlike
            // Word.
            var content = template is string path && path.Length > 0 ? DocxReader.Read(path) : DocxContent.Empty;
            var doc = new Document(_application, null, "Document" + (_documents.Count + 1), content);
            return Register(doc);
        }

        /// <summary>
        /// Every argument but fileName is ignored: read-only mode, passwords, format and encoding
        /// are not applied as Word applies them.
        /// </summary>
        public Document Open(object fileName, object confirmConversions = null, object readOnly = null, object addToRecentFiles = null,
            object passwordDocument = null, object passwordTemplate = null, object revert = null, object writePasswordDocument = null,
            object writePasswordTemplate = null, object format = null, object encoding = null, object visible = null)
        {
            var path = Convert.ToString(fileName);
            var existing = _documents.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            var doc = new Document(_application, path, Path.GetFileName(path), DocxReader.Read(path));
            DocxMailMerge.Read(doc.MailMerge, path);
            doc.Saved = true;
            return Register(doc);
        }

        private Document Register(Document doc)
        {
            _documents.Add(doc);
            _application.ActiveDocument = doc;
            return doc;
        }

        internal void Remove(Document doc)
        {
            _documents.Remove(doc);
            if (_application.ActiveDocument == doc)
                _application.ActiveDocument = _documents.LastOrDefault();
        }

        public IEnumerator<Document> GetEnumerator() => _documents.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class _Document : COMObject
    {
    }

    public partial class Document : _Document
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly Action<string> _changed;

        internal Document(Application application, string fullName, string name, DocxContent content, Action<string> changed = null)
        {
            Application = application;
            FullName = fullName ?? name;
            Name = name;
            _text.Append(Normalize(content.Text));
            _changed = changed;
            Selection = new Selection(this);
            Hyperlinks = new Hyperlinks(this);
            InlineShapes = new InlineShapes();
            MailMerge = new MailMerge(content.MergeFields);
        }

        /// <summary>The Word editor of an Outlook item: a document over the body text; edits go back to the item.</summary>
        internal static Document ForItemBody(string body, Action<string> changed)
        {
            var app = new Application();
            var doc = new Document(app, null, "Body", new DocxContent(body, new List<string>()), changed);
            app.ActiveDocument = doc;
            return doc;
        }

        public Application Application { get; }

        public string FullName { get; }

        public string Name { get; }

        public bool Saved { get; set; }

        internal Selection Selection { get; }

        public Range Content => new Range(this, 0, Length);

        public Paragraphs Paragraphs => Content.Paragraphs;

        public Hyperlinks Hyperlinks { get; }

        public InlineShapes InlineShapes { get; }

        public MailMerge MailMerge { get; }

        internal int Length => _text.Length;

        public Range Range(object start = null, object end = null)
        {
            var s = start == null ? 0 : Convert.ToInt32(start);
            var e = end == null ? Length : Convert.ToInt32(end);
            return new Range(this, s, e);
        }

        public void Select()
        {
            Selection.Start = 0;
            Selection.End = Length;
            Application.ActiveDocument = this;
        }

        public void Activate() => Application.ActiveDocument = this;

        /// <summary>Saves a document opened from a Word file: its merge fields and mail merge settings (DocxMailMerge).</summary>
        public void Save()
        {
            // Only a .docx, .dotx, .docm or .dotm file at a rooted path is written; any other
            // document, such as one from Add, just gets Saved set, where Word would ask for a file
            // name.
            if (Path.IsPathRooted(FullName) && DocxReader.IsWordFile(FullName)) DocxMailMerge.Save(this);
            Saved = true;
        }

        public void Close(object saveChanges = null, object originalFormat = null, object routeDocument = null)
        {
            // Saves only for true or -1 (wdSaveChanges); any other value, an omitted one included,
            // closes without saving, whereas Word prompts when the argument is omitted or -2.
            if (saveChanges is bool b && b || saveChanges is int i && i == -1) Save();
            Application.Documents.Remove(this);
        }

        internal string GetText(int start, int end)
        {
            start = Clamp(start);
            end = Math.Max(start, Clamp(end));
            return _text.ToString(start, end - start);
        }

        internal void Replace(int start, int end, string text)
        {
            start = Clamp(start);
            end = Math.Max(start, Clamp(end));
            _text.Remove(start, end - start);
            _text.Insert(start, Normalize(text, false));
            Saved = false;
            _changed?.Invoke(_text.ToString().TrimEnd('\r').Replace("\r", "\r\n"));
        }

        internal int Clamp(int position) => Math.Max(0, Math.Min(position, Length));

        internal static string Normalize(string text, bool finalMark = true)
        {
            var result = (text ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r');
            return finalMark && !result.EndsWith("\r") ? result + "\r" : result;
        }
    }

    public partial class Range : COMObject
    {
        private int _start;
        private int _end;
        private Font _font;

        internal Range(Document document, int start, int end)
        {
            Document = document;
            _start = document.Clamp(start);
            _end = Math.Max(_start, document.Clamp(end));
        }

        public Document Document { get; }

        public Application Application => Document.Application;

        public int Start
        {
            get => _start;
            set
            {
                _start = Document.Clamp(value);
                if (_end < _start) _end = _start;
            }
        }

        public int End
        {
            get => _end;
            set
            {
                _end = Document.Clamp(value);
                if (_start > _end) _start = _end;
            }
        }

        public string Text
        {
            get => Document.GetText(_start, _end);
            set
            {
                var text = Document.Normalize(value, false);
                Document.Replace(_start, _end, text);
                _end = _start + text.Length;
            }
        }

        public Find Find => new Find(this);

        /// <summary>
        /// The font lives only on this Range object and is not applied to the text, so another
        /// Range over the same characters shows the defaults; in Word, formatting belongs to the
        /// text.
        /// </summary>
        public Font Font => _font ??= new Font();

        public Paragraphs Paragraphs => new Paragraphs(Document, _start, _end);

        public void InsertBefore(string text)
        {
            var t = Document.Normalize(text, false);
            Document.Replace(_start, _start, t);
            _end += t.Length;
        }

        /// <summary>Inserts after the range and extends it; text never goes behind the document's final paragraph mark.</summary>
        public void InsertAfter(string text)
        {
            var t = Document.Normalize(text, false);
            var at = _end == Document.Length && _end > 0 ? _end - 1 : _end;
            Document.Replace(at, at, t);
            _end += t.Length;
        }

        public void InsertParagraphAfter() => InsertAfter("\r");

        public void Select()
        {
            Document.Selection.Start = _start;
            Document.Selection.End = _end;
        }
    }

    public partial class Find : COMObject
    {
        private readonly Range _range;
        private bool _started;

        internal Find(Range range)
        {
            _range = range;
        }

        public string Text { get; set; }

        public bool MatchCase { get; set; }

        public void ClearFormatting()
        {
        }

        /// <summary>Finds the next occurrence inside the original range; on success the range moves onto it. Replace 1 = one, 2 = all.</summary>
        public bool Execute(object findText = null, object matchCase = null, object matchWholeWord = null, object matchWildcards = null,
            object matchSoundsLike = null, object matchAllWordForms = null, object forward = null, object wrap = null, object format = null,
            object replaceWith = null, object replace = null, object matchKashida = null, object matchDiacritics = null,
            object matchAlefHamza = null, object matchControl = null)
        {
            // Only findText, matchCase, replaceWith and replace are used; whole-word, wildcard,
            // sounds-like, direction, wrap and format options are ignored, unlike Word.
            if (findText is string ft) Text = ft;
            if (matchCase is bool mc) MatchCase = mc;
            if (string.IsNullOrEmpty(Text)) return false;
            var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var replaceMode = replace == null ? 0 : Convert.ToInt32(replace);
            var replacement = replaceWith as string;
            var from = _started ? _range.End : _range.Start;
            var limit = _started ? Math.Max(_range.End, LimitEnd) : _range.End;
            LimitEnd = limit;
            var found = false;
            while (true)
            {
                var haystack = _range.Document.GetText(0, limit);
                var index = from <= haystack.Length ? haystack.IndexOf(Text, from, comparison) : -1;
                if (index < 0) break;
                found = true;
                _started = true;
                _range.Start = index;
                _range.End = index + Text.Length;
                if (replaceMode == 0 || replacement == null) break;
                _range.Text = replacement;
                limit += replacement.Length - Text.Length;
                LimitEnd = limit;
                from = _range.End;
                if (replaceMode == 1) break;
            }
            return found;
        }

        private int LimitEnd { get; set; }
    }

    public partial class Selection : COMObject
    {
        private readonly Document _document;
        private int _start;
        private int _end;

        internal Selection(Document document)
        {
            _document = document;
            // A list of its own: shapes added to the document's collection never appear here,
            // unlike Word, where it holds the shapes inside the selection.
            InlineShapes = new InlineShapes();
        }

        public int Start
        {
            get => _start;
            set
            {
                _start = _document.Clamp(value);
                if (_end < _start) _end = _start;
            }
        }

        public int End
        {
            get => _end;
            set
            {
                _end = _document.Clamp(value);
                if (_start > _end) _start = _end;
            }
        }

        public string Text
        {
            get => _document.GetText(_start, _end);
            set
            {
                var text = Document.Normalize(value, false);
                _document.Replace(_start, _end, text);
                _end = _start + text.Length;
            }
        }

        public Range Range => new Range(_document, _start, _end);

        public InlineShapes InlineShapes { get; }

        public void InsertParagraphAfter()
        {
            _document.Replace(_end, _end, "\r");
            _end += 1;
        }

        public void TypeText(string text)
        {
            var t = Document.Normalize(text, false);
            _document.Replace(_start, _end, t);
            _start += t.Length;
            _end = _start;
        }
    }

    public partial class InlineShape : COMObject
    {
        internal InlineShape(string kind)
        {
            Kind = kind;
        }

        internal string Kind { get; }
    }

    public partial class InlineShapes : COMObject, IEnumerable<InlineShape>
    {
        private readonly List<InlineShape> _shapes = new List<InlineShape>();

        public int Count => _shapes.Count;

        /// <summary>
        /// The range argument is ignored and the shape is only listed, not inserted into the text
        /// as Word does.
        /// </summary>
        public InlineShape AddHorizontalLineStandard(object range = null)
        {
            var shape = new InlineShape("HorizontalLine");
            _shapes.Add(shape);
            return shape;
        }

        public IEnumerator<InlineShape> GetEnumerator() => _shapes.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Paragraphs : COMObject, IEnumerable<Paragraph>
    {
        private readonly List<Paragraph> _paragraphs = new List<Paragraph>();

        internal Paragraphs(Document document, int start, int end)
        {
            var text = document.GetText(0, document.Length);
            var paraStart = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] != '\r') continue;
                var paraEnd = i + 1;
                if (paraEnd > start && paraStart < Math.Max(end, start + 1))
                    _paragraphs.Add(new Paragraph(new Range(document, paraStart, paraEnd)));
                paraStart = paraEnd;
            }
        }

        public int Count => _paragraphs.Count;

        public Paragraph First => _paragraphs.FirstOrDefault();

        public Paragraph Last => _paragraphs.LastOrDefault();

        public Paragraph this[int index] => _paragraphs[index - 1];

        public IEnumerator<Paragraph> GetEnumerator() => _paragraphs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Paragraph : COMObject
    {
        internal Paragraph(Range range)
        {
            Range = range;
            // Paragraph objects are built anew on each read of Paragraphs, so shading set through
            // this format is lost and never reaches the text, unlike Word.
            Format = new ParagraphFormat();
        }

        public Range Range { get; }

        public ParagraphFormat Format { get; }
    }

    public partial class ParagraphFormat : COMObject
    {
        public Shading Shading { get; } = new Shading();
    }

    public partial class Shading : COMObject
    {
        public WdColorIndex BackgroundPatternColorIndex { get; set; } = WdColorIndex.wdAuto;
    }

    public partial class Font : COMObject
    {
        public WdColorIndex ColorIndex { get; set; } = WdColorIndex.wdAuto;

        public float Size { get; set; } = 11;

        public int Bold { get; set; }

        public string Name { get; set; } = "Calibri";
    }

    public partial class Hyperlink : COMObject
    {
        internal Hyperlink(Range range, string address, string subAddress, string screenTip)
        {
            Range = range;
            Address = address;
            SubAddress = subAddress;
            ScreenTip = screenTip;
        }

        public Range Range { get; }

        public string Address { get; set; }

        public string SubAddress { get; set; }

        public string ScreenTip { get; set; }

        public string TextToDisplay
        {
            get => Range.Text;
            set => Range.Text = value;
        }
    }

    public partial class Hyperlinks : COMObject, IEnumerable<Hyperlink>
    {
        private readonly Document _document;
        private readonly List<Hyperlink> _links = new List<Hyperlink>();

        internal Hyperlinks(Document document)
        {
            _document = document;
        }

        public int Count => _links.Count;

        /// <summary>Makes the anchor range a link; the text to display replaces the range's text (or the address is shown).</summary>
        public Hyperlink Add(object anchor, object address = null, object subAddress = null, object screenTip = null, object textToDisplay = null, object target = null)
        {
            var range = anchor as Range ?? (anchor as Selection)?.Range ?? throw new COMException("The anchor must be a range.");
            var shown = textToDisplay as string;
            if (string.IsNullOrEmpty(shown) && range.Start == range.End) shown = address as string;
            if (!string.IsNullOrEmpty(shown)) range.Text = shown;
            var link = new Hyperlink(range, address as string, subAddress as string, screenTip as string);
            _links.Add(link);
            return link;
        }

        public IEnumerator<Hyperlink> GetEnumerator() => _links.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MailMerge : COMObject
    {
        internal MailMerge(List<string> mergeFieldCodes)
        {
            Fields = new MailMergeFields(mergeFieldCodes);
            MainDocumentType = mergeFieldCodes.Count > 0 ? WdMailMergeMainDocType.wdFormLetters : WdMailMergeMainDocType.wdNotAMergeDocument;
        }

        public MailMergeFields Fields { get; }

        public MailMergeDataSource DataSource { get; private set; }

        public WdMailMergeMainDocType MainDocumentType { get; set; }

        public int ViewMailMergeFieldCodes { get; set; }

        public string MailAddressFieldName { get; set; }

        /// <summary>Attaches the data source (recorded, not read: no Excel/ODBC driver here).</summary>
        public void OpenDataSource(string name, object format = null, object confirmConversions = null, object readOnly = null,
            object linkToSource = null, object addToRecentFiles = null, object passwordDocument = null, object passwordTemplate = null,
            object revert = null, object writePasswordDocument = null, object writePasswordTemplate = null, object connection = null,
            object sqlStatement = null, object sqlStatement1 = null, object openExclusive = null, object subType = null)
        {
            if (!File.Exists(name)) throw new COMException($"Word could not find the data source '{name}'.");
            DataSource = new MailMergeDataSource(name, connection as string, ((sqlStatement as string) ?? string.Empty) + ((sqlStatement1 as string) ?? string.Empty));
            if (MainDocumentType == WdMailMergeMainDocType.wdNotAMergeDocument)
                MainDocumentType = WdMailMergeMainDocType.wdFormLetters;
        }
    }

    public partial class MailMergeDataSource : COMObject
    {
        internal MailMergeDataSource(string name, string connectString, string queryString)
        {
            Name = name;
            ConnectString = connectString;
            QueryString = queryString;
        }

        public string Name { get; }

        public string ConnectString { get; }

        public string QueryString { get; }
    }

    public partial class MailMergeFields : COMObject, IEnumerable<MailMergeField>
    {
        private readonly List<MailMergeField> _fields;

        internal MailMergeFields(List<string> codes)
        {
            _fields = codes.Select(c => new MailMergeField(c)).ToList();
        }

        public int Count => _fields.Count;

        public MailMergeField this[int index] => _fields[index - 1];

        public IEnumerator<MailMergeField> GetEnumerator() => _fields.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MailMergeField : COMObject
    {
        private readonly Document _codeDocument;

        internal MailMergeField(string code)
        {
            // The code sits in a private document, so setting Code.Text never changes the text of
            // the document the field came from, unlike Word, where the field itself in that
            // document changes.
            _codeDocument = new Document(new Application(), null, "FieldCode", new DocxContent(code, new List<string>()));
        }

        /// <summary>The field code (e.g. " MERGEFIELD Name "); setting its Text changes the field.</summary>
        public Range Code => new Range(_codeDocument, 0, Math.Max(0, _codeDocument.Length - 1));
    }

    internal sealed class DocxContent
    {
        public static DocxContent Empty => new DocxContent(string.Empty, new List<string>());

        public DocxContent(string text, List<string> mergeFields)
        {
            Text = text;
            MergeFields = mergeFields;
        }

        public string Text { get; }

        public List<string> MergeFields { get; }
    }

    /// <summary>Reads a Word file: the text and merge fields of .docx/.dotx/.docm/.dotm, plain text of .txt.</summary>
    internal static class DocxReader
    {
        internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        public static DocxContent Read(string path)
        {
            if (!File.Exists(path)) throw new COMException($"Sorry, we couldn't find your file. Was it moved, renamed, or deleted? ({path})");
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".txt") return new DocxContent(File.ReadAllText(path), new List<string>());
            if (!IsWordFile(path))
                return DocxContent.Empty; // Binary .doc/.dot and .rtf content is not read.
            using (var zip = ZipFile.OpenRead(path))
            {
                var xml = Load(zip, "word/document.xml");
                if (xml == null) return DocxContent.Empty;
                var text = new StringBuilder();
                var fields = new List<string>();
                foreach (var p in xml.Descendants(W + "p"))
                {
                    var instr = new StringBuilder();
                    foreach (var node in p.Descendants())
                    {
                        if (node.Name == W + "t") text.Append(node.Value);
                        else if (node.Name == W + "tab") text.Append('\t');
                        else if (node.Name == W + "br") text.Append('\v');
                        else if (node.Name == W + "instrText") instr.Append(node.Value);
                        else if (node.Name == W + "fldChar" && (string)node.Attribute(W + "fldCharType") == "end") AddField(fields, instr);
                        else if (node.Name == W + "fldSimple") AddField(fields, new StringBuilder((string)node.Attribute(W + "instr")));
                    }
                    AddField(fields, instr);
                    text.Append('\r');
                }
                return new DocxContent(text.ToString(), fields);
            }
        }

        /// <summary>The XML of a part of the package, or null.</summary>
        internal static XDocument Load(ZipArchive zip, string name)
        {
            var entry = zip.GetEntry(name);
            if (entry == null) return null;
            using (var stream = entry.Open()) return XDocument.Load(stream);
        }

        internal static bool IsMergeField(string code) => code.TrimStart().StartsWith("MERGEFIELD", StringComparison.OrdinalIgnoreCase);

        internal static bool IsWordFile(string path) => new[] { ".docx", ".dotx", ".docm", ".dotm" }.Contains(Path.GetExtension(path).ToLowerInvariant());

        private static void AddField(List<string> fields, StringBuilder instr)
        {
            var code = instr.ToString();
            instr.Clear();
            if (IsMergeField(code))
                fields.Add(code);
        }
    }
}
