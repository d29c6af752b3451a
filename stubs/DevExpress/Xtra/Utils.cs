// Stand-in for DevExpress utility types (DevExpress.Utils, .Utils.Menu, .Utils.Win, .Utils.VisualEffects): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    /// <summary>
    /// Imitates DevExpress appearance, tooltip, menu and adorner types, mostly as plain holders of
    /// settings. Only ToolTipController drives a real Windows Forms ToolTip, and it does so only
    /// when UpdateToolTip is called.
    /// </summary>
    public enum DefaultBoolean { True = 0, False = 1, Default = 2 }

    public enum WordWrap { Default, Wrap, NoWrap }

    public enum Trimming { Default, None, Character, Word, EllipsisCharacter, EllipsisWord, EllipsisPath }

    public enum FormatType { None, Numeric, DateTime, Custom }

    public enum ToolTipType { Default, Standard, SuperTip, Flyout }

    public enum ToolTipIconType { None, Application, Asterisk, Error, Exclamation, Hand, Information, Question, Warning, WindLogo }

    /// <summary>Text layout options of an appearance.</summary>
    public partial class TextOptions
    {
        public WordWrap WordWrap { get; set; }
        public Trimming Trimming { get; set; }
    }

    /// <summary>Colors, font and text options that a control or an element is drawn with.</summary>
    public partial class AppearanceObject
    {
        public Color BackColor { get; set; }
        public Color BackColor2 { get; set; }
        public Color ForeColor { get; set; }
        public Color BorderColor { get; set; }
        public Font Font { get; set; }
        public float FontSizeDelta { get; set; }
        public FontStyle FontStyleDelta { get; set; }
        public TextOptions TextOptions { get; } = new TextOptions();
        public AppearanceOptions Options { get; } = new AppearanceOptions();

        public virtual void Reset()
        {
            BackColor = Color.Empty;
            BackColor2 = Color.Empty;
            ForeColor = Color.Empty;
            BorderColor = Color.Empty;
            Font = null;
            FontSizeDelta = 0;
            FontStyleDelta = FontStyle.Regular;
        }

        /// <summary>
        /// TextOptions and Options are not copied here, and Reset leaves them unchanged as well,
        /// unlike DevExpress, where both calls cover the whole appearance.
        /// </summary>
        public virtual void Assign(AppearanceObject source)
        {
            if (source == null) return;
            BackColor = source.BackColor;
            BackColor2 = source.BackColor2;
            ForeColor = source.ForeColor;
            BorderColor = source.BorderColor;
            Font = source.Font;
            FontSizeDelta = source.FontSizeDelta;
            FontStyleDelta = source.FontStyleDelta;
        }

        /// <summary>The font with FontSizeDelta and FontStyleDelta applied.</summary>
        public Font GetFont()
        {
            Font baseFont = Font ?? Control.DefaultFont;
            if (FontSizeDelta == 0 && FontStyleDelta == FontStyle.Regular) return baseFont;
            return new Font(baseFont.FontFamily, Math.Max(1f, baseFont.Size + FontSizeDelta), baseFont.Style | FontStyleDelta);
        }
    }

    public partial class AppearanceOptions
    {
        public bool UseTextOptions { get; set; }
    }

    /// <summary>Format type and format string used to display a value.</summary>
    public partial class FormatInfo
    {
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; } = string.Empty;
        public IFormatProvider Format { get; set; }

        /// <summary>
        /// FormatType is not consulted: any FormatString is tried on an IFormattable value, and a
        /// FormatException falls back to Convert.ToString. DevExpress applies FormatString only
        /// when FormatType is not None.
        /// </summary>
        public virtual string GetDisplayText(object value)
        {
            if (value == null) return string.Empty;
            if (!string.IsNullOrEmpty(FormatString) && value is IFormattable formattable)
            {
                try { return formattable.ToString(FormatString, Format); }
                catch (FormatException) { }
            }
            return Convert.ToString(value);
        }
    }

    /// <summary>Image settings of items: a DevExpress image name (ImageUri), an image and sizes.</summary>
    public partial class ImageOptions : IDisposable
    {
        public void Dispose() => Image = null;

        public Image Image { get; set; }
        public ImageUri ImageUri { get; set; } = new ImageUri();
        public Size SvgImageSize { get; set; }
        public int ImageIndex { get; set; } = -1;
    }

    /// <summary>A DevExpress image name, e.g. "Action_SaveScript" or "MoveDown;Size16x16".</summary>
    public partial class ImageUri
    {
        public string Uri { get; set; } = string.Empty;

        public static implicit operator ImageUri(string uri) => new ImageUri { Uri = uri };

        public override string ToString() => Uri;
    }

    public partial class ToolTipItem
    {
        public string Text { get; set; }
        public Image Image { get; set; }
    }

    public partial class ToolTipTitleItem : ToolTipItem { }

    /// <summary>A tooltip made of title and text items.</summary>
    public partial class ToolTipItemCollection : List<ToolTipItem>
    {
        public ToolTipItem Add(string text)
        {
            var item = new ToolTipItem { Text = text };
            Add(item);
            return item;
        }

        public ToolTipTitleItem AddTitle(string text)
        {
            var item = new ToolTipTitleItem { Text = text };
            Add(item);
            return item;
        }
    }

    public partial class SuperToolTip : IDisposable
    {
        public ToolTipItemCollection Items { get; } = new ToolTipItemCollection();

        public void Dispose() => Items.Clear();
        public bool IsEmpty => Items.Count == 0;

        public void Setup(SuperToolTipSetupArgs args)
        {
            Items.Clear();
            if (args == null) return;
            if (!string.IsNullOrEmpty(args.Title.Text)) Items.Add(new ToolTipTitleItem { Text = args.Title.Text });
            if (!string.IsNullOrEmpty(args.Contents.Text)) Items.Add(new ToolTipItem { Text = args.Contents.Text, Image = args.Contents.Image });
        }
    }

    public partial class SuperToolTipSetupArgs
    {
        public ToolTipItem Title { get; } = new ToolTipTitleItem();
        public ToolTipItem Contents { get; } = new ToolTipItem();
    }

    /// <summary>The object under the mouse and the tooltip text to show for it.</summary>
    public partial class ToolTipControlInfo
    {
        public ToolTipControlInfo() { }
        public ToolTipControlInfo(object obj, string text)
        {
            Object = obj;
            Text = text;
        }
        public ToolTipControlInfo(object obj, string text, string title) : this(obj, text) { Title = title; }

        public object Object { get; set; }
        public string Text { get; set; }
        public string Title { get; set; }
        public SuperToolTip SuperTip { get; set; }
        public ToolTipType ToolTipType { get; set; }
    }

    public partial class ToolTipControllerGetActiveObjectInfoEventArgs : EventArgs
    {
        public ToolTipControllerGetActiveObjectInfoEventArgs(Control control, object selectedObject, ToolTipControlInfo info, Point controlMousePosition)
        {
            SelectedControl = control;
            SelectedObject = selectedObject;
            Info = info;
            ControlMousePosition = controlMousePosition;
        }

        public Control SelectedControl { get; }
        public object SelectedObject { get; set; }
        public ToolTipControlInfo Info { get; set; }
        public Point ControlMousePosition { get; }
    }

    public delegate void ToolTipControllerGetActiveObjectInfoEventHandler(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e);

    /// <summary>Shows tooltips for the controls that use it; backed by a Windows Forms ToolTip.</summary>
    public partial class ToolTipController : Component
    {
        private static ToolTipController defaultController;
        private readonly ToolTip toolTip = new ToolTip();

        public static ToolTipController DefaultController => defaultController ??= new ToolTipController();

        public ToolTipType ToolTipType { get; set; }

        public int AutoPopDelay
        {
            get => toolTip.AutoPopDelay;
            set => toolTip.AutoPopDelay = value;
        }

        public event ToolTipControllerGetActiveObjectInfoEventHandler GetActiveObjectInfo;

        /// <summary>Raises GetActiveObjectInfo for the control under the mouse and returns the info the handlers filled in.</summary>
        public ToolTipControlInfo RequestActiveObjectInfo(Control control, Point position)
        {
            var args = new ToolTipControllerGetActiveObjectInfoEventArgs(control, null, null, position);
            GetActiveObjectInfo?.Invoke(this, args);
            return args.Info;
        }

        /// <summary>Shows, for the point of the control, the text that GetActiveObjectInfo handlers supply (none when they supply nothing).</summary>
        public void UpdateToolTip(Control control, Point position)
        {
            string text = RequestActiveObjectInfo(control, position)?.Text;
            if (toolTip.GetToolTip(control) != (text ?? string.Empty)) toolTip.SetToolTip(control, text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) toolTip.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Mouse arguments that a handler can mark as handled.</summary>
    public partial class DXMouseEventArgs : MouseEventArgs
    {
        public DXMouseEventArgs(MouseButtons buttons, int clicks, int x, int y, int delta) : base(buttons, clicks, x, y, delta) { }

        public bool Handled { get; set; }

        public static DXMouseEventArgs GetMouseArgs(EventArgs e)
        {
            if (e is DXMouseEventArgs dx) return dx;
            if (e is MouseEventArgs m) return new DXMouseEventArgs(m.Button, m.Clicks, m.X, m.Y, m.Delta);
            return new DXMouseEventArgs(Control.MouseButtons, 0, 0, 0, 0);
        }

        public static DXMouseEventArgs GetMouseArgs(Control control, EventArgs e)
        {
            if (e is MouseEventArgs) return GetMouseArgs(e);
            Point p = control != null ? control.PointToClient(Control.MousePosition) : Control.MousePosition;
            return new DXMouseEventArgs(Control.MouseButtons, 0, p.X, p.Y, 0);
        }
    }

    public partial class FormattingProvider
    {
        /// <summary>The standard edit mask for values of the given type (used for free TimeSpan input).</summary>
        public static string GetEditMask(Type type)
        {
            if (type == typeof(TimeSpan)) return @"[-]?(\d+\.)?\d{1,2}:\d{2}(:\d{2}(\.\d{1,7})?)?";
            if (type == typeof(DateTime)) return "g";
            return string.Empty;
        }

        public static string GetDisplayFormat(Type type)
        {
            if (type == typeof(DateTime)) return "{0:g}";
            if (type == typeof(TimeSpan)) return "{0}";
            return "{0}";
        }
    }
}

namespace DevExpress.Utils.Menu
{
    using DevExpress.Utils;

    public enum DXMenuItemPriority { Low, Normal, High }

    /// <summary>A context-menu item; Click runs when it is chosen.</summary>
    public partial class DXMenuItem
    {
        public DXMenuItem() { }
        public DXMenuItem(string caption) { Caption = caption; }
        public DXMenuItem(string caption, EventHandler click) : this(caption)
        {
            if (click != null) Click += click;
        }
        public DXMenuItem(string caption, EventHandler click, Image image) : this(caption, click)
        {
            ImageOptions.Image = image;
        }
        /// <summary>
        /// disabledImage is dropped here, while DevExpress shows it when the item is disabled.
        /// </summary>
        public DXMenuItem(string caption, EventHandler click, Image image, Image disabledImage) : this(caption, click, image) { }

        public string Caption { get; set; }
        public bool BeginGroup { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public object Tag { get; set; }
        public Image Image { get => ImageOptions.Image; set => ImageOptions.Image = value; }
        public ImageOptions ImageOptions { get; } = new ImageOptions();
        public SuperToolTip SuperTip { get; set; }
        public Shortcut Shortcut { get; set; } = Shortcut.None;
        public DXMenuItemPriority MenuItemPriority { get; set; } = DXMenuItemPriority.Normal;

        public event EventHandler Click;

        /// <summary>Raises Click, as choosing the item in the menu does.</summary>
        public virtual void GenerateClickEvent() => OnClick(EventArgs.Empty);

        protected virtual void OnClick(EventArgs e) => Click?.Invoke(this, e);
    }

    public partial class DXMenuCheckItem : DXMenuItem
    {
        public DXMenuCheckItem() { }
        public DXMenuCheckItem(string caption) : base(caption) { }
        public DXMenuCheckItem(string caption, bool check) : base(caption) { Checked = check; }

        public bool Checked { get; set; }
        public event EventHandler CheckedChanged;

        protected override void OnClick(EventArgs e)
        {
            Checked = !Checked;
            CheckedChanged?.Invoke(this, EventArgs.Empty);
            base.OnClick(e);
        }
    }

    public partial class DXMenuItemCollection : Collection<DXMenuItem>
    {
        public DXMenuItemCollection() { }
        public DXMenuItemCollection(DXSubMenuItem owner) { Owner = owner; }

        public DXSubMenuItem Owner { get; }

        public void AddRange(IEnumerable<DXMenuItem> items)
        {
            foreach (var item in items) Add(item);
        }
    }

    /// <summary>A menu item holding other items (also the base of popup menus).</summary>
    public partial class DXSubMenuItem : DXMenuItem
    {
        public DXSubMenuItem() { Items = new DXMenuItemCollection(this); }
        public DXSubMenuItem(string caption) : base(caption) { Items = new DXMenuItemCollection(this); }

        public DXMenuItemCollection Items { get; }

        public event EventHandler BeforePopup;

        public void RaiseBeforePopup() => BeforePopup?.Invoke(this, EventArgs.Empty);
    }

    public partial class DXPopupMenu : DXSubMenuItem
    {
        public DXPopupMenu() { }
        public DXPopupMenu(string caption) : base(caption) { }
    }
}

namespace DevExpress.Utils.Extensions
{
    public static partial class ControlExtensions
    {
        /// <summary>Creates the window handle of the control if it does not exist yet.</summary>
        public static void EnsureCreateHandle(this Control control)
        {
            if (control == null || control.IsDisposed || control.IsHandleCreated) return;
            var handle = control.Handle;
        }
    }
}

namespace DevExpress.Utils.Win
{
    using System.Windows.Forms;

    /// <summary>An editor that owns a drop-down window.</summary>
    public partial interface IPopupControl
    {
        Control PopupWindow { get; }
        void ClosePopup();
    }
}

namespace DevExpress.Utils.VisualEffects
{
    using System.Collections.ObjectModel;

    /// <summary>Something drawn over a control (badges, hints).</summary>
    public abstract partial class AdornerElement : IDisposable
    {
        public Control TargetElement { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public bool Visible { get; set; } = true;
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { IsDisposed = true; }
    }

    public partial class BadgeProperties
    {
        public string Text { get; set; }
        public Point Offset { get; set; }
        public ContentAlignment Location { get; set; } = ContentAlignment.TopRight;
    }

    /// <summary>A small text label shown on top of a target control.</summary>
    public partial class Badge : AdornerElement
    {
        public BadgeProperties Properties { get; } = new BadgeProperties();
    }

    public partial class AdornerElementCollection : Collection<AdornerElement> { }

    /// <summary>Holds the adorner elements drawn over the controls of its owner form.</summary>
    public partial class AdornerUIManager : Component
    {
        // Left out by the stand-in: draw the elements over Owner; only the element bookkeeping is kept here.
        public ContainerControl Owner { get; set; }
        public AdornerElementCollection Elements { get; } = new AdornerElementCollection();
    }
}
