// Stand-in for DevExpress bars, ribbon, docking and toast notifications (DevExpress.XtraBars, .Controls, .Forms, .Ribbon,
// .Docking, .Docking.Helpers, .Docking2010, .Docking2010.Views, .Docking2010.Views.Tabbed, .ToastNotifications):
// only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraBars
{
    /// <summary>
    /// Imitates the DevExpress bars, menus, ribbon, accordion, docking, document manager, toast and
    /// alert classes with plain Windows Forms parts. A click on an item raises ItemClick on the
    /// item and then on its BarManager, and a popup menu is rebuilt as a ContextMenuStrip each time
    /// it is shown. Dock panels are docked Panels whose visibility only switches Visible on and
    /// off, and activating a document activates its form. Toasts appear as tray balloon tips, and
    /// nothing here draws bars, ribbons, tab headers or auto-hide strips.
    /// </summary>
    public enum BarItemVisibility { Always, Never, OnlyInCustomizing, OnlyInRuntime }

    public enum BarItemLinkAlignment { Default, Left, Right }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public partial class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item, BarItemLink link)
        {
            Item = item;
            Link = link;
        }

        public BarItem Item { get; }
        public BarItemLink Link { get; }
    }

    /// <summary>A place where a bar item is shown (in a bar, menu or status bar).</summary>
    public partial class BarItemLink
    {
        public BarItemLink(BarItem item) { Item = item; }

        public BarItem Item { get; }
        public bool BeginGroup { get; set; }
        public bool Visible { get; set; } = true;
        public string Caption => Item?.Caption;
    }

    public partial class BarItemLinkCollection : Collection<BarItemLink>
    {
        public BarItemLink Add(BarItem item)
        {
            var link = new BarItemLink(item);
            Add(link);
            item.Links.Add(link);
            return link;
        }
    }

    /// <summary>A command of bars, menus and ribbons; PerformClick raises ItemClick.</summary>
    public partial class BarItem : Component
    {
        public string Caption { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public BarItemVisibility Visibility { get; set; }
        public BarItemLinkAlignment Alignment { get; set; }
        public object Tag { get; set; }
        public string Hint { get; set; }
        public SuperToolTip SuperTip { get; set; }
        public ImageOptions ImageOptions { get; } = new ImageOptions();
        public BarManager Manager { get; internal set; }
        public List<BarItemLink> Links { get; } = new List<BarItemLink>();

        public event ItemClickEventHandler ItemClick;

        public void PerformClick()
        {
            if (!Enabled) return;
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, Links.FirstOrDefault()));
            Manager?.RaiseItemClick(this);
        }
    }

    public partial class BarButtonItem : BarItem
    {
        public BarButtonItem() { }
        public BarButtonItem(BarManager manager, string caption)
        {
            Caption = caption;
            manager?.Items.Add(this);
        }

        public bool Down { get; set; }
    }

    public partial class BarStaticItem : BarItem { }

    /// <summary>A bar item hosting an editor (Edit holds its settings).</summary>
    public partial class BarEditItem : BarItem
    {
        public RepositoryItem Edit { get; set; }
        public object EditValue { get; set; }
    }

    public partial class BarItems : Collection<BarItem>
    {
        private readonly BarManager manager;

        public BarItems(BarManager manager) { this.manager = manager; }

        protected override void InsertItem(int index, BarItem item)
        {
            base.InsertItem(index, item);
            item.Manager = manager;
        }
    }

    public partial class Bar
    {
        private bool visible = true;

        public string Text { get; set; }

        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
        public BarItemLinkCollection ItemLinks { get; } = new BarItemLinkCollection();
    }

    /// <summary>Owns the bar items of a form.</summary>
    public partial class BarManager : Component
    {
        public BarManager()
        {
            Items = new BarItems(this);
        }

        public BarManager(IContainer container) : this() { container?.Add(this); }

        public BarItems Items { get; }
        public List<Bar> Bars { get; } = new List<Bar>();
        public Control Form { get; set; }

        public event ItemClickEventHandler ItemClick;

        internal void RaiseItemClick(BarItem item) => ItemClick?.Invoke(this, new ItemClickEventArgs(item, item.Links.FirstOrDefault()));
    }

    /// <summary>A context menu made of bar items; shown with a Windows Forms ContextMenuStrip.</summary>
    public partial class PopupMenu : Component
    {
        private ContextMenuStrip strip;

        public PopupMenu() { }
        public PopupMenu(BarManager manager) { Manager = manager; }

        public BarManager Manager { get; set; }
        public BarItemLinkCollection ItemLinks { get; } = new BarItemLinkCollection();

        public event CancelEventHandler BeforePopup;
        public event EventHandler CloseUp;

        public BarItemLink AddItem(BarItem item)
        {
            if (Manager != null && !Manager.Items.Contains(item)) Manager.Items.Add(item);
            return ItemLinks.Add(item);
        }

        /// <summary>Shows the menu at a screen point.</summary>
        public void ShowPopup(Point screenPoint)
        {
            var cancel = new CancelEventArgs();
            BeforePopup?.Invoke(this, cancel);
            if (cancel.Cancel) return;
            strip?.Dispose();
            strip = new ContextMenuStrip();
            // Only the caption and the enabled state of each item reach the menu strip in this
            // stub, so item images and hints are not shown, while DevExpress popup menus draw item
            // glyphs.
            foreach (var link in ItemLinks.Where(l => l.Visible && l.Item.Visibility != BarItemVisibility.Never))
            {
                if (link.BeginGroup && strip.Items.Count > 0) strip.Items.Add(new ToolStripSeparator());
                var item = link.Item;
                var menuItem = new ToolStripMenuItem(item.Caption) { Enabled = item.Enabled };
                menuItem.Click += (s, e) => item.PerformClick();
                strip.Items.Add(menuItem);
            }
            strip.Closed += (s, e) => CloseUp?.Invoke(this, EventArgs.Empty);
            strip.Show(screenPoint);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing) strip?.Dispose();
            base.Dispose(disposing);
        }
    }
}

namespace DevExpress.XtraBars.Controls
{
    /// <summary>The control shown inside a bar popup (e.g. the editor of a bar edit item).</summary>
    public partial class CustomPopupBarControl : UserControl
    {
        public event EventHandler PopupClosed;

        /// <summary>Closes the popup window hosting this control.</summary>
        public virtual void ClosePopup()
        {
            FindForm()?.Hide();
            PopupClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace DevExpress.XtraBars.Forms
{
    /// <summary>The window of an open sub menu.</summary>
    public partial class SubMenuControlForm : Form
    {
        public SubMenuControlForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
        }
    }
}

namespace DevExpress.XtraBars.Ribbon
{
    public enum RibbonFormStyle { Standard, Ribbon }

    public enum CommandLayout { Classic, Simplified }

    public partial class RibbonStatusBar : Control
    {
        public BarItemLinkCollection ItemLinks { get; } = new BarItemLinkCollection();
        public RibbonControl Ribbon { get; set; }
    }

    /// <summary>The ribbon of a RibbonForm: its items and the status bar.</summary>
    public partial class RibbonControl : Control
    {
        public RibbonControl()
        {
            Manager = new BarManager();
        }

        public CommandLayout CommandLayout { get; set; }
        public RibbonStatusBar StatusBar { get; set; }
        public BarManager Manager { get; }
        public BarItems Items => Manager.Items;
    }

    public partial class RibbonForm : XtraForm
    {
        public RibbonControl Ribbon { get; set; }
        public RibbonStatusBar StatusBar { get; set; }
    }
}

namespace DevExpress.XtraBars.Navigation
{
    /// <summary>An element (group or item) of an accordion control.</summary>
    public partial class AccordionControlElement
    {
        public string Text { get; set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool Visible { get; set; } = true;
        public bool Expanded { get; set; }
        public ImageOptions ImageOptions { get; } = new ImageOptions();
        public List<AccordionControlElement> Elements { get; } = new List<AccordionControlElement>();
    }

    /// <summary>The side navigation control (groups of items).</summary>
    public partial class AccordionControl : Control
    {
        public List<AccordionControlElement> Elements { get; } = new List<AccordionControlElement>();
        public AccordionControlElement SelectedElement { get; set; }

        public event EventHandler SelectedElementChanged;

        public void SelectElement(AccordionControlElement element)
        {
            SelectedElement = element;
            SelectedElementChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace DevExpress.XtraBars.Docking
{
    using DevExpress.XtraBars.Docking.Helpers;

    public enum DockingStyle { Float, Top, Bottom, Left, Right, Fill }

    public enum DockVisibility { Visible, Hidden, AutoHide }

    public partial class DockPanelOptions
    {
        public bool ShowCloseButton { get; set; } = true;
        public bool ShowMinimizeButton { get; set; } = true;
        public bool ShowMaximizeButton { get; set; } = true;
        public bool ShowAutoHideButton { get; set; } = true;
        public bool AllowFloating { get; set; } = true;
        public bool AllowDockFill { get; set; } = true;
    }

    /// <summary>The area of a dock panel that holds its content controls.</summary>
    public partial class ControlContainer : Panel
    {
        public ControlContainer()
        {
            Dock = DockStyle.Fill;
        }
    }

    public delegate void DockPanelCancelEventHandler(object sender, DockPanelCancelEventArgs e);

    public partial class DockPanelCancelEventArgs : CancelEventArgs
    {
        public DockPanelCancelEventArgs(DockPanel panel) { Panel = panel; }

        public DockPanel Panel { get; }
    }

    public partial class DockPanelEventArgs : EventArgs
    {
        public DockPanelEventArgs(DockPanel panel) { Panel = panel; }

        public DockPanel Panel { get; }
    }

    public delegate void ActivePanelChangedEventHandler(object sender, ActivePanelChangedEventArgs e);

    public partial class ActivePanelChangedEventArgs : DockPanelEventArgs
    {
        public ActivePanelChangedEventArgs(DockPanel panel, DockPanel oldPanel) : base(panel) { OldPanel = oldPanel; }

        public DockPanel OldPanel { get; }
    }

    /// <summary>A dockable panel; its content goes into ControlContainer.</summary>
    public partial class DockPanel : Panel
    {
        private DockVisibility visibility = DockVisibility.Visible;
        private DockingStyle dock;

        public DockPanel()
        {
            ControlContainer = new ControlContainer();
            Controls.Add(ControlContainer);
        }

        public Guid ID { get; set; } = Guid.NewGuid();
        public ControlContainer ControlContainer { get; }
        public DockManager DockManager { get; internal set; }
        public DockPanelOptions Options { get; } = new DockPanelOptions();
        public ImageOptions ImageOptions { get; } = new ImageOptions();
        public DockPanel ParentPanel { get; internal set; }
        public bool Tabbed { get; set; }
        public int Index => DockManager?.Panels.IndexOf(this) ?? -1;

        public Guid SavedDockingContainerId { get; set; }
        public DockingStyle SavedDock { get; set; }
        public int SavedIndex { get; set; } = -1;
        public bool SavedTabbed { get; set; }
        public DockPanel SavedParent { get; set; }

        public new DockingStyle Dock
        {
            get => dock;
            set
            {
                dock = value;
                base.Dock = value switch
                {
                    DockingStyle.Top => DockStyle.Top,
                    DockingStyle.Bottom => DockStyle.Bottom,
                    DockingStyle.Left => DockStyle.Left,
                    DockingStyle.Right => DockStyle.Right,
                    DockingStyle.Fill => DockStyle.Fill,
                    _ => DockStyle.None,
                };
            }
        }

        public DockVisibility Visibility
        {
            get => visibility;
            set
            {
                if (visibility == value) return;
                if (visibility == DockVisibility.AutoHide && value == DockVisibility.Visible)
                {
                    var expanding = new DockPanelCancelEventArgs(this);
                    Expanding?.Invoke(this, expanding);
                    if (expanding.Cancel) return;
                }
                visibility = value;
                // The stub treats AutoHide like Visible, so the panel stays fully shown, while
                // DevExpress collapses an auto-hidden panel to a tab at the form edge.
                Visible = value != DockVisibility.Hidden;
                VisibilityChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event DockPanelCancelEventHandler Expanding;
        public event EventHandler VisibilityChanged;
        public event DockPanelCancelEventHandler ClosingPanel;

        /// <summary>Shows the panel again at its saved place.</summary>
        public void Restore()
        {
            if (SavedDockingContainerId != Guid.Empty || visibility == DockVisibility.Hidden)
            {
                Dock = SavedDock;
                Tabbed = SavedTabbed;
            }
            Visibility = DockVisibility.Visible;
        }

        public void HideImmediately() => Visibility = DockVisibility.Hidden;

        public void Close()
        {
            var closing = new DockPanelCancelEventArgs(this);
            ClosingPanel?.Invoke(this, closing);
            if (!closing.Cancel) Visibility = DockVisibility.Hidden;
        }

        public new void Show() => Visibility = DockVisibility.Visible;

        /// <summary>The panel the focus moves into becomes its manager's active panel.</summary>
        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            if (DockManager != null) DockManager.ActivePanel = this;
        }
    }

    public partial class DockingOptions
    {
        public HidePanelsImmediatelyMode HidePanelsImmediately { get; set; }
        public bool ShowCloseButton { get; set; } = true;
        public bool FloatOnDblClick { get; set; } = true;
    }

    public partial class DockManagerSerializationOptions
    {
        public bool RestoreDockPanelsText { get; set; }
    }

    /// <summary>Creates and tracks the dock panels of a form.</summary>
    public partial class DockManager : Component
    {
        private DockPanel activePanel;

        public DockManager() { }
        public DockManager(IContainer container) : this() { container?.Add(this); }

        public ContainerControl Form { get; set; }
        public List<DockPanel> Panels { get; } = new List<DockPanel>();
        public DockingOptions DockingOptions { get; } = new DockingOptions();
        public DockManagerSerializationOptions SerializationOptions { get; } = new DockManagerSerializationOptions();

        public event ActivePanelChangedEventHandler ActivePanelChanged;

        public DockPanel ActivePanel
        {
            get => activePanel;
            set
            {
                if (activePanel == value) return;
                var old = activePanel;
                activePanel = value;
                ActivePanelChanged?.Invoke(this, new ActivePanelChangedEventArgs(value, old));
            }
        }

        /// <summary>Creates a panel docked at the given side and adds it to the form.</summary>
        public DockPanel AddPanel(DockingStyle dock)
        {
            var panel = new DockPanel { DockManager = this, Dock = dock, SavedDock = dock };
            Panels.Add(panel);
            Form?.Controls.Add(panel);
            return panel;
        }

        public void RemovePanel(DockPanel panel)
        {
            if (panel == null) return;
            Panels.Remove(panel);
            panel.Parent?.Controls.Remove(panel);
            if (activePanel == panel) ActivePanel = null;
        }

        public DockPanel this[string text] => Panels.FirstOrDefault(p => p.Text == text);
    }
}

namespace DevExpress.XtraBars.Docking.Helpers
{
    [Flags]
    public enum HidePanelsImmediatelyMode { Never = 0, Yes = 1, EmptyContainer = 2, GroupContainer = 4, Default = 8 }
}

namespace DevExpress.XtraBars.Docking2010
{
    using DevExpress.XtraBars.Docking2010.Views;

    public delegate void ViewEventHandler(object sender, ViewEventArgs e);

    public partial class ViewEventArgs : EventArgs
    {
        public ViewEventArgs(BaseView view) { View = view; }

        public BaseView View { get; }
    }

    /// <summary>A window that hosts documents through a document manager.</summary>
    public partial interface IDocumentsHostWindow
    {
        DocumentManager DocumentManager { get; }
    }

    /// <summary>Hosts the documents (child windows) of a form in a view (tabbed by default).</summary>
    public partial class DocumentManager : Component
    {
        private BaseView view;

        public DocumentManager()
        {
            View = new Views.Tabbed.TabbedView();
        }

        public DocumentManager(IContainer container) : this() { container?.Add(this); }

        public ContainerControl ContainerControl { get; set; }
        public bool IsDisposing { get; private set; }

        public BaseView View
        {
            get => view;
            set
            {
                if (view == value) return;
                view = value;
                if (value != null) value.Manager = this;
                ViewChanged?.Invoke(this, new ViewEventArgs(value));
            }
        }

        public event ViewEventHandler ViewChanged;
        public event DocumentEventHandler DocumentActivate;

        internal void RaiseDocumentActivate(BaseDocument document) => DocumentActivate?.Invoke(this, new DocumentEventArgs(document));

        /// <summary>Finds what lies under a point of the host control.</summary>
        public BaseViewHitInfo CalcHitInfo(Point point) => View?.CalcHitInfo(point);

        protected override void Dispose(bool disposing)
        {
            IsDisposing = true;
            base.Dispose(disposing);
        }
    }
}

namespace DevExpress.XtraBars.Docking2010.Base
{
    /// <summary>Base of the objects owned by a document manager.</summary>
    public abstract partial class BaseComponent : Component { }
}

namespace DevExpress.XtraBars.Docking2010.Views
{
    public delegate void DocumentEventHandler(object sender, DocumentEventArgs e);

    public partial class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(BaseDocument document) { Document = document; }

        public BaseDocument Document { get; }
    }

    /// <summary>A document: one child window hosted by the document manager.</summary>
    public partial class BaseDocument : Component
    {
        public Control Control { get; set; }
        public Form Form => Control as Form;
        public string Caption { get; set; }
        public bool IsActive { get; internal set; }
    }

    public partial class BaseDocumentCollection : Collection<BaseDocument> { }

    /// <summary>Hit information of a document manager view.</summary>
    public partial class BaseViewHitInfo
    {
        public Point HitPoint { get; set; }
        public BaseDocument Document { get; set; }
    }

    /// <summary>Commands on a view's documents.</summary>
    public partial class BaseViewController
    {
        private readonly BaseView view;

        public BaseViewController(BaseView view) { this.view = view; }

        /// <summary>Makes the document the active one and raises DocumentActivate.</summary>
        public bool Activate(BaseDocument document)
        {
            if (document == null || !view.Documents.Contains(document)) return false;
            view.ActiveDocument = document;
            return true;
        }

        public bool Close(BaseDocument document)
        {
            // Unlike the DevExpress view, this stub raises no DocumentClosing or DocumentClosed
            // event while closing a document. When the closed document was active, the stub makes
            // the last remaining document active.
            if (document == null || !view.Documents.Remove(document)) return false;
            if (view.ActiveDocument == document) view.ActiveDocument = view.Documents.LastOrDefault();
            document.Form?.Close();
            return true;
        }
    }

    /// <summary>A document view of the manager: documents and the active one.</summary>
    public abstract partial class BaseView : Component
    {
        private BaseDocument activeDocument;

        protected BaseView()
        {
            Controller = new BaseViewController(this);
        }

        public DevExpress.XtraBars.Docking2010.DocumentManager Manager { get; internal set; }
        public BaseDocumentCollection Documents { get; } = new BaseDocumentCollection();
        public BaseViewController Controller { get; }

        public BaseDocument ActiveDocument
        {
            get => activeDocument;
            internal set
            {
                if (activeDocument == value) return;
                if (activeDocument != null) activeDocument.IsActive = false;
                activeDocument = value;
                if (value != null)
                {
                    value.IsActive = true;
                    value.Form?.Activate();
                    Manager?.RaiseDocumentActivate(value);
                }
            }
        }

        public virtual BaseViewHitInfo CalcHitInfo(Point point) => new BaseViewHitInfo { HitPoint = point };

        /// <summary>Adds a document for a child window.</summary>
        public virtual BaseDocument AddDocument(Control control)
        {
            var document = CreateDocument(control);
            Documents.Add(document);
            return document;
        }

        protected virtual BaseDocument CreateDocument(Control control) => new BaseDocument { Control = control, Caption = control?.Text };
    }
}

namespace DevExpress.XtraBars.Docking2010.Views.Tabbed
{
    using System.Drawing;

    public partial class DocumentProperties
    {
        public bool AllowFloat { get; set; } = true;
        public bool AllowClose { get; set; } = true;
        public bool AllowActivate { get; set; } = true;
    }

    public partial class Document : BaseDocument
    {
        public DocumentProperties Properties { get; } = new DocumentProperties();
    }

    /// <summary>Which part of a tabbed view a point lies in.</summary>
    public partial class TabbedViewInfoHitTest
    {
        public bool InHeader { get; set; }
        public bool InDocument { get; set; }
    }

    public partial class TabbedViewHitInfo : BaseViewHitInfo
    {
        public TabbedViewInfoHitTest Info { get; } = new TabbedViewInfoHitTest();

        public new Document Document
        {
            get => base.Document as Document;
            set => base.Document = value;
        }
    }

    /// <summary>Shows the documents as tabs.</summary>
    public partial class TabbedView : BaseView
    {
        public DocumentProperties DocumentProperties { get; } = new DocumentProperties();

        protected override BaseDocument CreateDocument(Control control) => new Document { Control = control, Caption = control?.Text };

        /// <summary>Hit test: the document whose window contains the point (none when no window is found).</summary>
        public override BaseViewHitInfo CalcHitInfo(Point point)
        {
            var document = Documents.OfType<Document>().FirstOrDefault(d => d.Control != null && d.Control.Visible && d.Control.Bounds.Contains(point));
            var info = new TabbedViewHitInfo { HitPoint = point, Document = document };
            info.Info.InDocument = document != null;
            // The stand-in draws no tab headers, so no point is reported as InHeader.
            return info;
        }
    }
}

namespace DevExpress.XtraBars.ToastNotifications
{
    public enum ToastNotificationTemplate { Text01, Text02, Text03, Text04, ImageAndText01, ImageAndText02, ImageAndText03, ImageAndText04, Generic }

    public enum ToastNotificationDuration { Default, Long }

    public partial interface IToastNotificationProperties
    {
        object ID { get; }
        Image Image { get; }
        string Header { get; }
        string Body { get; }
        string Body2 { get; }
        ToastNotificationTemplate Template { get; }
    }

    /// <summary>A toast message: ID, image, header and body lines.</summary>
    public partial class ToastNotification : IToastNotificationProperties
    {
        public ToastNotification() { }

        public ToastNotification(object id, Image image, string header, string body, string body2, ToastNotificationTemplate template)
        {
            ID = id;
            Image = image;
            Header = header;
            Body = body;
            Body2 = body2;
            Template = template;
        }

        public object ID { get; set; }
        public Image Image { get; set; }
        public string Header { get; set; }
        public string Body { get; set; }
        public string Body2 { get; set; }
        public ToastNotificationTemplate Template { get; set; }
        public ToastNotificationDuration Duration { get; set; }
    }

    public delegate void ToastNotificationEventHandler(object sender, ToastNotificationEventArgs e);

    public partial class ToastNotificationEventArgs : EventArgs
    {
        public ToastNotificationEventArgs(object notificationId) { NotificationID = notificationId; }

        public object NotificationID { get; }
    }

    /// <summary>
    /// Shows toast notifications. The stand-in shows them as a balloon tip of a tray icon; clicking the balloon raises Activated.
    /// </summary>
    public partial class ToastNotificationsManager : Component
    {
        private NotifyIcon notifyIcon;
        private object shownId;

        public ToastNotificationsManager() { }
        public ToastNotificationsManager(IContainer container) : this() { container?.Add(this); }

        public string ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public List<IToastNotificationProperties> Notifications { get; } = new List<IToastNotificationProperties>();

        public event ToastNotificationEventHandler Activated;
        public event ToastNotificationEventHandler Hidden;

        public void ShowNotification(string notificationId) => ShowNotification(Notifications.FirstOrDefault(n => Equals(Convert.ToString(n.ID), notificationId)));

        public void ShowNotification(IToastNotificationProperties notification)
        {
            if (notification == null) return;
            if (notifyIcon == null)
            {
                notifyIcon = new NotifyIcon { Icon = SystemIcons.Information, Text = ApplicationName ?? ApplicationId ?? string.Empty };
                notifyIcon.BalloonTipClicked += (s, e) => Activated?.Invoke(this, new ToastNotificationEventArgs(shownId));
                notifyIcon.BalloonTipClosed += (s, e) => Hidden?.Invoke(this, new ToastNotificationEventArgs(shownId));
            }
            shownId = notification.ID;
            notifyIcon.Visible = true;
            string body = string.Join(Environment.NewLine, new[] { notification.Body, notification.Body2 }.Where(b => !string.IsNullOrEmpty(b)));
            // This stub ignores Image, Template and Duration: the balloon always shows the
            // information icon and is asked to stay for 5000 ms. DevExpress instead builds a
            // Windows toast from the chosen template and image.
            notifyIcon.ShowBalloonTip(5000, notification.Header ?? string.Empty, string.IsNullOrEmpty(body) ? " " : body, ToolTipIcon.Info);
        }

        public void HideNotification(string notificationId)
        {
            // This stub hides the whole tray icon, so the balloon goes with it, rather than
            // removing only the one notification as DevExpress does.
            if (notifyIcon != null && Equals(Convert.ToString(shownId), notificationId)) notifyIcon.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) notifyIcon?.Dispose();
            base.Dispose(disposing);
        }
    }
}

namespace DevExpress.XtraBars.Alerter
{
    /// <summary>Shows alert windows; the host raises FormLoad for each alert form it opens.</summary>
    public partial class AlertControl : System.ComponentModel.Component
    {
        public bool AutoHeight { get; set; }
        public event EventHandler<AlertFormLoadEventArgs> FormLoad;
        protected internal virtual void OnFormLoad(System.Windows.Forms.Form form) => FormLoad?.Invoke(this, new AlertFormLoadEventArgs(form));
    }

    public partial class AlertFormLoadEventArgs : EventArgs
    {
        public AlertFormLoadEventArgs(System.Windows.Forms.Form alertForm) { AlertForm = alertForm; }
        public System.Windows.Forms.Form AlertForm { get; }
    }
}
