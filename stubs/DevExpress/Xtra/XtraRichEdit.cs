// Stand-in for the DevExpress rich-text editor and document server (DevExpress.XtraRichEdit, .Commands, .SpellChecker,
// .API.Native mail merge): only the members Elledex calls. The control shows its document in a Windows Forms RichTextBox.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.Commands;

namespace DevExpress.XtraRichEdit.API.Native
{

    /// <summary>Settings of one mail merge run.</summary>
    public partial class MailMergeOptions
    {
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public int FirstRecordIndex { get; set; }
        public int LastRecordIndex { get; set; } = -1;
        public bool CopyTemplateStyles { get; set; } = true;
    }
}

namespace DevExpress.XtraRichEdit
{
    public enum DocumentCapability { Default, Disabled, Enabled, Hidden }

    public enum RichEditClipboardMode { Default, Enabled, Disabled }

    public enum RichEditRulerVisibility { Auto, Visible, Hidden }

    public enum RichEditViewType { PrintLayout, Draft, Simple, ReadingLayout }

    public enum RichEditMenuType { Default, LiveSpell, Field, Hyperlink, Picture, Table }

    public partial class DocumentCapabilitiesOptions
    {
        public DocumentCapability Copy { get; set; }
        public DocumentCapability Paste { get; set; }
        public DocumentCapability Cut { get; set; }
        public DocumentCapability Printing { get; set; }
        public DocumentCapability Zooming { get; set; }
        public DocumentCapability OfficeScrolling { get; set; }
        public DocumentCapability Drag { get; set; }
        public DocumentCapability Drop { get; set; }
    }

    public partial class RulerOptions
    {
        public RichEditRulerVisibility Visibility { get; set; }
    }

    public partial class ImportOptions
    {
        public DocumentFormat FallbackFormat { get; set; } = DocumentFormat.PlainText;
    }

    public partial class HtmlDocumentExporterOptions
    {
        public bool EmbedImages { get; set; }
    }

    public partial class ExportOptions
    {
        public HtmlDocumentExporterOptions Html { get; } = new HtmlDocumentExporterOptions();
    }

    public partial class RichEditClipboardFormatOptions
    {
        public RichEditClipboardMode Html { get; set; }
        public RichEditClipboardMode Rtf { get; set; }
        public RichEditClipboardMode PlainText { get; set; }
    }

    public partial class RichEditMailMergeOptions
    {
        public object DataSource { get; set; }
        public string DataMember { get; set; }
    }

    /// <summary>The options of a rich-text control or document server.</summary>
    public partial class RichEditControlOptions
    {
        /// <summary>
        /// None of these capability, ruler, import, export, clipboard or view settings is ever read
        /// by this stub's control or server, so setting them has no effect here; DevExpress applies
        /// them, for example to disable copying or pasting or to hide the rulers.
        /// </summary>
        public DocumentCapabilitiesOptions Behavior { get; } = new DocumentCapabilitiesOptions();
        public RulerOptions HorizontalRuler { get; } = new RulerOptions();
        public RulerOptions VerticalRuler { get; } = new RulerOptions();
        public ImportOptions Import { get; } = new ImportOptions();
        public ExportOptions Export { get; } = new ExportOptions();
        public RichEditClipboardFormatOptions ClipboardFormats { get; } = new RichEditClipboardFormatOptions();
        public RichEditMailMergeOptions MailMerge { get; } = new RichEditMailMergeOptions();
    }

    /// <summary>Application-wide defaults of new rich-text documents.</summary>
    public static partial class RichEditControlCompatibility
    {
        public static string DefaultFontName { get; set; } = "Calibri";
        public static float DefaultFontSize { get; set; } = 11;
        public static bool UseThemeFonts { get; set; } = true;
    }

    public partial class MailMergeRecordFinishedEventArgs : EventArgs
    {
        public MailMergeRecordFinishedEventArgs(Document document, Document recordDocument, int recordIndex)
        {
            Document = document;
            RecordDocument = recordDocument;
            RecordIndex = recordIndex;
        }

        public Document Document { get; }
        public Document RecordDocument { get; }
        public int RecordIndex { get; }
    }

    public delegate void MailMergeRecordFinishedEventHandler(object sender, MailMergeRecordFinishedEventArgs e);

    public partial class MailMergeFinishedEventArgs : EventArgs
    {
        public MailMergeFinishedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public delegate void MailMergeFinishedEventHandler(object sender, MailMergeFinishedEventArgs e);

    /// <summary>The context menu of the rich-text control.</summary>
    public partial class RichEditPopupMenu : DXPopupMenu { }

    public partial class PopupMenuShowingEventArgs : EventArgs
    {
        public PopupMenuShowingEventArgs(RichEditPopupMenu menu, RichEditMenuType menuType)
        {
            Menu = menu;
            MenuType = menuType;
        }

        public RichEditPopupMenu Menu { get; set; }
        public RichEditMenuType MenuType { get; }
    }

    public delegate void PopupMenuShowingEventHandler(object sender, PopupMenuShowingEventArgs e);

    /// <summary>The part shared by the control and the document server: a document with load, save, export and mail merge.</summary>
    internal static class RichEditCore
    {
        public static void LoadTemplate(Document document, byte[] data)
        {
            using var stream = new MemoryStream(data ?? Array.Empty<byte>());
            document.LoadDocument(stream, DocumentFormat.Undefined);
        }

        /// <summary>
        /// Merges the template with every record of the data source: each "{MERGEFIELD Name}" field is replaced by the
        /// record's Name value (the record document's UpdateAllFields), and the record documents are appended to one result document.
        /// </summary>
        public static Document MailMerge(object sender, Document template, MailMergeOptions options, object defaultDataSource,
            MailMergeRecordFinishedEventHandler recordFinished, MailMergeFinishedEventHandler finished)
        {
            var result = new Document();
            // DataMember and CopyTemplateStyles are never read, so a member of a multi-table data
            // source cannot be chosen here. DevExpress uses DataMember to choose which list to
            // merge.
            object source = options?.DataSource ?? defaultDataSource;
            if (source is IListSource listSource) source = listSource.GetList();
            var records = source is IEnumerable enumerable && !(source is string) ? enumerable.Cast<object>().ToList() : new List<object>();
            int last = options != null && options.LastRecordIndex >= 0 ? Math.Min(options.LastRecordIndex, records.Count - 1) : records.Count - 1;
            for (int i = options?.FirstRecordIndex ?? 0; i <= last; i++)
            {
                object record = records[i];
                // Only the template's plain Text is copied into each record document, so the
                // merged result loses the template's formatting, which DevExpress mail merge
                // keeps.
                var recordDocument = new Document { MailMergeRecord = record, Text = template.Text };
                recordDocument.UpdateAllFields();
                if (result.Length > 0) result.AppendText(Environment.NewLine + "\f");
                result.AppendText(recordDocument.Text);
                recordFinished?.Invoke(sender, new MailMergeRecordFinishedEventArgs(result, recordDocument, i));
            }
            finished?.Invoke(sender, new MailMergeFinishedEventArgs(result));
            return result;
        }

        internal static object GetValue(object record, string name)
        {
            if (record == null) return null;
            var property = TypeDescriptor.GetProperties(record).Find(name, true);
            if (property != null) return property.GetValue(record);
            if (record is IDictionary dictionary) return dictionary[name];
            return null;
        }
    }

    /// <summary>A rich-text document without a user interface.</summary>
    public partial class RichEditDocumentServer : IDisposable
    {
        public RichEditDocumentServer()
        {
            Document.DefaultCharacterProperties.FontName = RichEditControlCompatibility.DefaultFontName;
            Document.DefaultCharacterProperties.FontSize = RichEditControlCompatibility.DefaultFontSize;
        }

        public Document Document { get; } = new Document();
        public RichEditControlOptions Options { get; } = new RichEditControlOptions();

        public string Text { get => Document.Text; set => Document.Text = value; }
        public string RtfText { get => Document.RtfText; set => Document.RtfText = value; }
        public string HtmlText { get => Document.HtmlText; set => Document.HtmlText = value; }
        public bool IsDisposed { get; private set; }

        public event MailMergeRecordFinishedEventHandler MailMergeRecordFinished;
        public event MailMergeFinishedEventHandler MailMergeFinished;
        public event EventHandler DocumentLoaded;

        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type serviceType, object service) => services[serviceType] = service;

        public object GetService(Type serviceType) => services.TryGetValue(serviceType, out var s) ? s : null;

        public T GetService<T>() where T : class => GetService(typeof(T)) as T;

        public void ReplaceService<T>(T service) where T : class => services[typeof(T)] = service;

        public bool LoadDocument(string fileName)
        {
            Document.LoadDocument(fileName);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            // These LoadDocument overloads always return true in this stub; DevExpress returns
            // false when loading fails.
            return true;
        }

        public bool LoadDocument(string fileName, DocumentFormat format)
        {
            Document.LoadDocument(fileName, format);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool LoadDocument(Stream stream, DocumentFormat format)
        {
            Document.LoadDocument(stream, format);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool LoadDocument(byte[] data)
        {
            RichEditCore.LoadTemplate(Document, data);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool LoadDocument(byte[] data, DocumentFormat format) => LoadDocument(new MemoryStream(data ?? Array.Empty<byte>()), format);

        public bool LoadDocumentTemplate(string fileName) => LoadDocument(fileName);

        public bool LoadDocumentTemplate(string fileName, DocumentFormat format) => LoadDocument(fileName, format);

        public bool LoadDocumentTemplate(byte[] data) => LoadDocument(data);

        public bool LoadDocumentTemplate(Stream stream, DocumentFormat format) => LoadDocument(stream, format);

        public void SaveDocument(string fileName, DocumentFormat format) => Document.SaveDocument(fileName, format);

        public void SaveDocument(Stream stream, DocumentFormat format) => Document.SaveDocument(stream, format);

        public void CreateNewDocument() => Document.Text = string.Empty;

        public void ExportToPdf(string fileName) => ExportToPdf(fileName, new DevExpress.XtraPrinting.PdfExportOptions());

        public void ExportToPdf(string fileName, DevExpress.XtraPrinting.PdfExportOptions options)
        {
            using var stream = File.Create(fileName);
            ExportToPdf(stream, options);
        }

        public void ExportToPdf(Stream stream) => ExportToPdf(stream, new DevExpress.XtraPrinting.PdfExportOptions());

        /// <summary>
        /// Only the document's plain text goes to SimplePdfWriter, so the PDF has no formatting,
        /// images or page layout, unlike the DevExpress export, which renders the laid-out
        /// document.
        /// </summary>
        public void ExportToPdf(Stream stream, DevExpress.XtraPrinting.PdfExportOptions options) =>
            DevExpress.XtraPrinting.SimplePdfWriter.Write(stream, Document.Text, options);

        public MailMergeOptions CreateMailMergeOptions() => new MailMergeOptions { DataSource = Options.MailMerge.DataSource, DataMember = Options.MailMerge.DataMember };

        public void MailMerge(Document target) => MailMerge(CreateMailMergeOptions(), target);

        public void MailMerge(MailMergeOptions options, Document target)
        {
            var result = RichEditCore.MailMerge(this, Document, options, Options.MailMerge.DataSource, MailMergeRecordFinished, MailMergeFinished);
            target.CopyFrom(result);
        }

        public void MailMerge(MailMergeOptions options, Stream stream, DocumentFormat format)
        {
            var result = RichEditCore.MailMerge(this, Document, options, Options.MailMerge.DataSource, MailMergeRecordFinished, MailMergeFinished);
            result.SaveDocument(stream, format);
        }

        public void MailMerge(MailMergeOptions options, string fileName, DocumentFormat format)
        {
            using var stream = File.Create(fileName);
            MailMerge(options, stream, format);
        }

        /// <summary>
        /// Only IsDisposed is set, and nothing is released; the server stays usable after Dispose.
        /// </summary>
        public void Dispose() { IsDisposed = true; }
    }

    public partial class RichEditAppearance
    {
        public AppearanceObject Text { get; } = new AppearanceObject();
    }

    /// <summary>A rich-text editor: the document is shown and edited in an inner RichTextBox.</summary>
    public partial class RichEditControl : Control
    {
        private readonly RichTextBox box = new RichTextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DetectUrls = true };
        private bool syncing;

        public RichEditControl()
        {
            Document.DefaultCharacterProperties.FontName = RichEditControlCompatibility.DefaultFontName;
            Document.DefaultCharacterProperties.FontSize = RichEditControlCompatibility.DefaultFontSize;
            Controls.Add(box);
            Document.ContentChanged += (s, e) => ShowDocument();
            box.TextChanged += (s, e) =>
            {
                if (syncing) return;
                syncing = true;
                try { Document.RtfText = box.Rtf; }
                finally { syncing = false; }
            };
            box.SelectionChanged += (s, e) =>
            {
                if (!syncing) Document.Selection = new DocumentRange(box.SelectionStart, box.SelectionLength);
            };
            box.KeyDown += (s, e) => OnKeyDown(e);
            box.KeyUp += (s, e) => OnKeyUp(e);
            box.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right) ShowPopupMenu(e.Location);
            };
        }

        private void ShowDocument()
        {
            if (syncing) return;
            syncing = true;
            try
            {
                string rtf = Document.RtfText;
                try { box.Rtf = rtf; }
                catch (ArgumentException) { box.Text = Document.Text; }
            }
            finally { syncing = false; }
        }

        public Document Document { get; } = new Document();
        public RichEditControlOptions Options { get; } = new RichEditControlOptions();
        public RichEditAppearance Appearance { get; } = new RichEditAppearance();
        public RichEditViewType ActiveViewType { get; set; }
        public DevExpress.XtraSpellChecker.SpellChecker SpellChecker { get; set; }
        /// <summary>
        /// Edits never set Modified in this stub, so it changes only when it is assigned;
        /// DevExpress sets it to true when the content changes.
        /// </summary>
        public bool Modified { get; set; }

        public bool ReadOnly
        {
            get => box.ReadOnly;
            set => box.ReadOnly = value;
        }

        public override string Text { get => Document.Text; set => Document.Text = value; }
        public string RtfText { get => Document.RtfText; set => Document.RtfText = value; }
        public string HtmlText { get => Document.HtmlText; set => Document.HtmlText = value; }

        public event EventHandler DocumentLoaded;
        public event EventHandler ContentChanged
        {
            add => Document.ContentChanged += value;
            remove => Document.ContentChanged -= value;
        }
        public event PopupMenuShowingEventHandler PopupMenuShowing;

        /// <summary>Builds the context menu, lets PopupMenuShowing handlers change it and shows it.</summary>
        protected virtual void ShowPopupMenu(Point location)
        {
            // The stub's menu holds only Copy, plus Cut and Paste when the control is editable,
            // and always passes RichEditMenuType.Default; the DevExpress menu has many more items
            // and a type that depends on what was clicked.
            var menu = new RichEditPopupMenu();
            var copy = new DXMenuItem("Kopieren", (s, e) => box.Copy());
            menu.Items.Add(copy);
            if (!ReadOnly)
            {
                menu.Items.Add(new DXMenuItem("Ausschneiden", (s, e) => box.Cut()));
                menu.Items.Add(new DXMenuItem("Einfügen", (s, e) => box.Paste()));
            }
            var args = new PopupMenuShowingEventArgs(menu, RichEditMenuType.Default);
            PopupMenuShowing?.Invoke(this, args);
            if (args.Menu == null) return;
            var strip = new ContextMenuStrip();
            foreach (var item in args.Menu.Items.Where(i => i.Visible))
            {
                if (item.BeginGroup && strip.Items.Count > 0) strip.Items.Add(new ToolStripSeparator());
                var menuItem = new ToolStripMenuItem(item.Caption, item.ImageOptions.Image) { Enabled = item.Enabled };
                menuItem.Click += (s, e) => item.GenerateClickEvent();
                strip.Items.Add(menuItem);
            }
            strip.Show(box, location);
        }

        private readonly Dictionary<Keys, RichEditCommandId> shortcuts = new Dictionary<Keys, RichEditCommandId>();

        /// <summary>Assigns a key to a command; the stand-in runs CheckSpelling with the spell checker.</summary>
        public void AssignShortcutKeyToCommand(Keys key, Keys modifier, RichEditCommandId commandId)
        {
            // Any command can be stored, but OnKeyDown acts only on CheckSpelling; DevExpress runs
            // whichever command is assigned to the key.
            shortcuts[key | modifier] = commandId;
        }


        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && shortcuts.TryGetValue(e.KeyData, out var command) && command == RichEditCommandId.CheckSpelling)
            {
                SpellChecker?.Check(this);
                e.Handled = true;
            }
        }

        public bool LoadDocument(string fileName)
        {
            Document.LoadDocument(fileName);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool LoadDocument(string fileName, DocumentFormat format)
        {
            Document.LoadDocument(fileName, format);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool LoadDocument(Stream stream, DocumentFormat format)
        {
            Document.LoadDocument(stream, format);
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void CreateNewDocument() => CreateNewDocument(false);

        public bool CreateNewDocument(bool raiseDocumentClosing)
        {
            // raiseDocumentClosing is ignored, so no DocumentClosing event is raised.
            // DocumentLoaded is raised instead.
            Document.Text = string.Empty;
            DocumentLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void SaveDocument(string fileName, DocumentFormat format) => Document.SaveDocument(fileName, format);

        public void SaveDocument(Stream stream, DocumentFormat format) => Document.SaveDocument(stream, format);

        public void ExportToPdf(string fileName) => SimpleExport(fileName);

        private void SimpleExport(string fileName)
        {
            using var stream = File.Create(fileName);
            DevExpress.XtraPrinting.SimplePdfWriter.Write(stream, Document.Text, new DevExpress.XtraPrinting.PdfExportOptions());
        }

        public void SelectAll() => box.SelectAll();

        public void Undo() => box.Undo();

        public void Redo() => box.Redo();

        public void Copy() => box.Copy();

        public void Paste() => box.Paste();
    }
}

namespace DevExpress.XtraRichEdit.Commands
{
    public enum RichEditCommandId { None, CheckSpelling, Copy, Paste, Cut, Undo, Redo, SelectAll, ToggleFontBold, ToggleFontItalic, ToggleFontUnderline }
}

namespace DevExpress.XtraRichEdit.SpellChecker
{
    /// <summary>Text controller that lets the spell checker work on a RichEditControl (only registered by type).</summary>
    public partial class RichEditSpellCheckController : DevExpress.XtraSpellChecker.Native.SimpleTextEditTextController
    {
        public RichEditSpellCheckController(Control control) : base(control) { }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public partial class RepositoryItemRichTextEdit : RepositoryItem
    {
        public override string EditorTypeName => "RichTextEdit";

        public DevExpress.XtraRichEdit.DocumentFormat DocumentFormat { get; set; } = DevExpress.XtraRichEdit.DocumentFormat.Rtf;
    }
}

namespace DevExpress.XtraEditors
{
    using DevExpress.XtraEditors.Repository;
    using DevExpress.XtraRichEdit;
    using DevExpress.XtraRichEdit.API.Native;

    /// <summary>An in-place rich-text editor (used in grid cells): EditValue is the RTF (or text) of an inner RichEditControl.</summary>
    public partial class RichTextEdit : BaseEdit
    {
        private readonly RichEditControl innerControl;
        private bool syncing;

        public RichTextEdit()
        {
            innerControl = new RichEditControl { Dock = DockStyle.Fill };
            Controls.Add(innerControl);
            innerControl.Document.ContentChanged += (s, e) =>
            {
                if (syncing) return;
                syncing = true;
                try { EditValue = Properties.DocumentFormat == DocumentFormat.PlainText ? innerControl.Text : innerControl.RtfText; }
                finally { syncing = false; }
            };
        }

        public new RepositoryItemRichTextEdit Properties => (RepositoryItemRichTextEdit)base.Properties;

        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemRichTextEdit();

        public override string EditorTypeName => "RichTextEdit";

        /// <summary>Whether the editor wants the focus when it is shown.</summary>
        public bool IsNeedFocus { get; set; } = true;

        protected override void OnEditValueChanged()
        {
            if (!syncing)
            {
                syncing = true;
                try
                {
                    string value = EditValue as string ?? string.Empty;
                    if (value.StartsWith(@"{\rtf", StringComparison.Ordinal)) innerControl.RtfText = value;
                    else innerControl.Text = value;
                }
                finally { syncing = false; }
            }
            base.OnEditValueChanged();
        }

        public void DeselectAll() => innerControl.Document.CaretPosition = innerControl.Document.Range.End;

        public override void SelectAll() => innerControl.SelectAll();
    }
}
