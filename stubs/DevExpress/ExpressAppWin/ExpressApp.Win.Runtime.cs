// Stand-in for the runtime of the XAF WinForms host (DevExpress.ExpressApp.Win): start, logon window, plain WinForms
// windows for views (a list view's editor control, else a DataGridView for list views, a PropertyGrid for detail views,
// a tool strip of the frame's actions, a navigation tree in the main window). No DevExpress rendering is rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.Editors;

namespace DevExpress.ExpressApp.Win
{
    public partial class WinApplication
    {
        /// <summary>Raised by HandleException; a handler that sets Handled replaces the default message box.</summary>
        public event EventHandler<CustomHandleExceptionEventArgs> CustomHandleException;

        /// <summary>Runs the application: set-up, database version check (DatabaseVersionMismatch), logon when security is
        /// on, then the main form and the WinForms message loop until it closes.</summary>
        public override void Start()
        {
            // Views get their WinForms controls from WinViewControls.CreateControl here. In the
            // real WinApplication, a list view's control comes from its list editor (such as the
            // XtraGrid-based GridListEditor) and a detail view's from its layout manager, not from
            // a factory like this one.
            View.ViewControlFactory = WinViewControls.CreateControl;
            UpdateSplash(ApplicationName, "Loading modules");
            Setup();
            UpdateSplash(ApplicationName, "Checking the database version");
            CheckCompatibility();
            StopSplash();
            // Log Off closes the main form and shows the logon window again.
            do
            {
                logoffRequested = false;
                if (!LogonWithUI())
                {
                    Exit();
                    return;
                }
                var strategy = ShowViewStrategy;
                strategy.ShowStartupWindow();
                MainWindow = strategy.MainWindow;
                var form = strategy.MainForm;
                if (form != null && !form.IsDisposed)
                    System.Windows.Forms.Application.Run(form);
            }
            while (logoffRequested && IsLogonRequired);
        }

        private bool logoffRequested;

        /// <summary>Logs off and, when security is on, shows the logon window again (see Start).</summary>
        public override void Logoff()
        {
            logoffRequested = true;
            base.Logoff();
            if (IsLoggedOn) logoffRequested = false;
        }

        /// <summary>Logs on: without security at once; with security through the logon window (or, without password
        /// authentication, with the first other authentication, falling back to the window). False when canceled.</summary>
        private bool LogonWithUI()
        {
            if (!IsLogonRequired)
            {
                Logon();
                return true;
            }
            var mixed = (Security as SecurityStrategy)?.Authentication as AuthenticationMixed;
            if (mixed != null && !mixed.HasPasswordAuthentication && mixed.Providers.Count > 0)
            {
                try
                {
                    mixed.SetupAuthenticationProvider(mixed.Providers[0].Name);
                    Logon();
                    return true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
            }
            return ShowLogonWindow();
        }

        /// <summary>The logon window: the detail view of the logon parameters with the logon controllers' actions.
        /// A failed logon shows its message and keeps the window open.</summary>
        protected virtual bool ShowLogonWindow()
        {
            var parameters = (Security as SecurityStrategy)?.Authentication?.LogonParameters;
            var window = (WinWindow)CreateWindow(TemplateContext.LogonWindow, CreateLogonWindowControllers(), false, false);
            using (var form = new XafWindowForm(window, false) { Text = (Model?.Title ?? ApplicationName) + " - Logon", StartPosition = FormStartPosition.CenterScreen, Size = new Size(460, 300) })
            {
                form.ErrorsInline = true;
                if (parameters != null)
                {
                    var type = parameters.GetType();
                    // The logon parameters are shown in an object space of their own (the non-persistent provider's).
                    var view = CreateDetailView(CreateObjectSpace(type), FindDetailViewId(type) ?? GetDefaultDetailViewId(type), true, parameters);
                    window.SetView(view);
                }
                form.ShowDialog();
            }
            return IsLoggedOn;
        }

        protected override List<Controller> CreateLogonWindowControllers()
        {
            var list = base.CreateLogonWindowControllers();
            list.Add(CreateController<LogonController>());
            list.Add(CreateController<AdditionalLogonActionsController>());
            return list;
        }

        protected override ShowViewStrategyBase CreateShowViewStrategy() => CreateDefaultShowViewStrategy();

        public override Window CreateWindow(TemplateContext context, ICollection<Controller> controllers, bool createAllControllers, bool isMain)
        {
            var window = new WinWindow(this, context, CreateControllers(typeof(Controller), createAllControllers, controllers), isMain, true);
            // The main window is the application's main window from its creation on.
            if (isMain) MainWindow = window;
            return window;
        }

        /// <summary>Shows an exception: CustomHandleException first, else a message box with its message.</summary>
        public void HandleException(Exception exception)
        {
            if (exception == null) return;
            var e = new CustomHandleExceptionEventArgs(exception);
            CustomHandleException?.Invoke(this, e);
            if (e.Handled) return;
            var shown = exception is System.Reflection.TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
            Messaging.Show(shown.Message, ApplicationName ?? "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>After any object space commits, the list views of other object spaces reload their objects.</summary>
        protected override void OnObjectSpaceCreated(IObjectSpace objectSpace)
        {
            base.OnObjectSpaceCreated(objectSpace);
            objectSpace.Committed += (s, e) =>
            {
                foreach (var window in (ShowViewStrategy?.Windows ?? new System.Collections.ObjectModel.ReadOnlyCollection<WinWindow>(new List<WinWindow>())).ToList())
                    if (window.View is ListView lv && !lv.IsDisposed)
                    {
                        if (lv.Control is XafListGrid grid) { if (lv.ObjectSpace != objectSpace) grid.ReloadLater(); }
                        else if (lv.Editor is GridListEditor && lv.Control == lv.Editor.Control) WinViewControls.ReloadLater(lv);
                    }
            };
        }
    }

    public partial class CustomHandleExceptionEventArgs : HandledEventArgs
    {
        public CustomHandleExceptionEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
    }

    public abstract partial class WinShowViewStrategyBase
    {
        /// <summary>Shows a (non-main) window in its own form, modal or not.</summary>
        protected override void ShowViewInWindow(Window window, bool isModal)
        {
            if (!(window is WinWindow winWindow)) return;
            var form = new XafWindowForm(winWindow, false)
            {
                Text = window.View?.Caption ?? Application.ApplicationName,
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(760, 560),
            };
            AddWindow(winWindow);
            var owner = MainForm != null && !MainForm.IsDisposed && MainForm.Visible ? MainForm : null;
            if (isModal) form.ShowDialog(owner);
            else form.Show(owner);
        }

        protected override bool CanShowWindows => true;

        /// <summary>Errors and warnings in a message box; other messages in the main form's status line for their duration.
        /// No alert, toast or flyout windows are shown.</summary>
        protected override void ShowMessageCore(MessageOptions options)
        {
            if (options.Type == InformationType.Error || options.Type == InformationType.Warning || !(MainForm is XafWindowForm form) || form.IsDisposed)
            {
                MessageBox.Show(options.Message, options.Win.Caption ?? Application.ApplicationName, MessageBoxButtons.OK,
                    options.Type == InformationType.Error ? MessageBoxIcon.Error : options.Type == InformationType.Warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                options.OkDelegate?.Invoke();
                return;
            }
            form.ShowNotification(options.Message, options.Duration);
            options.OkDelegate?.Invoke();
        }
    }

    /// <summary>The form of a window: navigation tree (main window only), a tool strip of the frame's active actions,
    /// the view's control, buttons for the popup actions (OK, Cancel, Log In) and a status line.</summary>
    public partial class XafWindowForm : DevExpress.XtraBars.Ribbon.RibbonForm
    {
        private readonly WinWindow window;
        private readonly bool isMain;
        private readonly ToolStrip toolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, LayoutStyle = ToolStripLayoutStyle.Flow };
        private readonly Panel viewPanel = new Panel { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(4) };
        private readonly Label messageLabel = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 44, ForeColor = Color.Firebrick, Visible = false, Padding = new Padding(6, 2, 6, 2) };
        private readonly StatusStrip statusStrip = new StatusStrip();
        private readonly ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
        private TreeView navigation;
        private View shownView;
        private bool rebuildPending;
        private bool closingFromForm;
        private readonly List<ActionBase> watchedActions = new List<ActionBase>();

        public XafWindowForm(WinWindow window, bool isMain)
        {
            this.window = window;
            this.isMain = isMain;
            // A ribbon form: its ribbon with the status bar (not drawn; the tool strip shows the actions).
            Ribbon = new DevExpress.XtraBars.Ribbon.RibbonControl { StatusBar = new DevExpress.XtraBars.Ribbon.RibbonStatusBar() };
            StatusBar = Ribbon.StatusBar;
            Font = SystemFonts.MessageBoxFont ?? Font;
            var content = new Panel { Dock = DockStyle.Fill };
            content.Controls.Add(viewPanel);
            content.Controls.Add(messageLabel);
            content.Controls.Add(buttonPanel);
            content.Controls.Add(toolStrip);
            if (isMain)
            {
                navigation = new TreeView { Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true };
                navigation.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowNavigationNode(e.Node); };
                navigation.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) ShowNavigationNode(navigation.SelectedNode); };
                var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterDistance = 220 };
                split.Panel1.Controls.Add(navigation);
                split.Panel2.Controls.Add(content);
                Controls.Add(split);
                Size = new Size(1100, 720);
            }
            else
                Controls.Add(content);
            statusStrip.Items.Add(statusLabel);
            Controls.Add(statusStrip);

            window.SetForm(this);
            window.ViewChanged += (s, e) => ShowView(window.View);
            ((Window)window).Closed += (s, e) => { if (!closingFromForm && !IsDisposed) Close(); };
            foreach (var c in window.Controllers.ToList())
            {
                c.Activated += (s, e) => RebuildActionsLater();
                c.Deactivated += (s, e) => RebuildActionsLater();
            }
            if (isMain) BuildNavigation();
            var template = window.GetController<WindowTemplateController>();
            if (template != null) template.StatusMessagesChanged += (s, e) => BeginInvokeSafe(UpdateStatus);
            ShowView(window.View);
            UpdateStatus();
        }

        /// <summary>Errors of executed actions are shown in the form (logon window) instead of a message box.</summary>
        public bool ErrorsInline { get; set; }

        public WinWindow Window => window;

        // ------------------------------------------------------------------ navigation

        private void BuildNavigation()
        {
            navigation.Nodes.Clear();
            var controller = window.GetController<ShowNavigationItemController>();
            if (controller == null) return;
            if (controller.ShowNavigationItemAction.Items.Count == 0) controller.RecreateNavigationItems();
            foreach (var item in controller.ShowNavigationItemAction.Items) AddNode(navigation.Nodes, item, "Application/NavigationItems/Items");
            navigation.ExpandAll();
        }

        private void AddNode(TreeNodeCollection nodes, ChoiceActionItem item, string parentPath)
        {
            var path = parentPath + "/" + item.Id;
            var node = new TreeNode(item.Caption) { Tag = item, ToolTipText = item.ToolTip };
            foreach (var child in item.Items) AddNode(node.Nodes, child, path + "/Items");
            bool visible = item.Active.ResultValue && (item.Data != null ? CanNavigate(item, path) : node.Nodes.Count > 0);
            if (visible) nodes.Add(node);
        }

        /// <summary>Plainest navigation permission: a view's item needs Read on its class; other items the navigation permission.</summary>
        private bool CanNavigate(ChoiceActionItem item, string path)
        {
            var strategy = window.Application?.Security as SecurityStrategy;
            if (strategy == null || !strategy.IsAuthenticated) return true;
            var shortcut = item.Data as ViewShortcut;
            var type = (window.Application.FindModelView(shortcut?.ViewId) as IModelObjectView)?.ModelClass?.TypeInfo?.Type;
            return type != null ? strategy.CanReadSomeObjects(type) : strategy.CanNavigate(path);
        }

        private void ShowNavigationNode(TreeNode node)
        {
            if (!(node?.Tag is ChoiceActionItem item) || item.Data == null) return;
            var controller = window.GetController<ShowNavigationItemController>();
            if (controller == null) return;
            Run(() => controller.ShowNavigationItemAction.DoExecute(item));
        }

        /// <summary>Shows the model's startup navigation item, or the first item with a view.</summary>
        public void ShowStartupNavigationItem()
        {
            if (navigation == null) return;
            var startup = (window.Application?.Model as IModelApplicationNavigationItems)?.NavigationItems?.StartupNavigationItem;
            TreeNode found = null;
            foreach (var node in AllNodes(navigation.Nodes))
            {
                var item = (ChoiceActionItem)node.Tag;
                if (item.Data == null) continue;
                if (startup != null && ReferenceEquals(item.Model, startup)) { found = node; break; }
                if (found == null) found = node;
            }
            if (found == null) return;
            navigation.SelectedNode = found;
            ShowNavigationNode(found);
        }

        private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                yield return n;
                foreach (var c in AllNodes(n.Nodes)) yield return c;
            }
        }

        // ------------------------------------------------------------------ view

        private void ShowView(View view)
        {
            if (shownView != null && shownView != view)
            {
                shownView.SelectionChanged -= View_SelectionChanged;
                shownView.CurrentObjectChanged -= View_SelectionChanged;
                shownView.Closed -= View_Closed;
                if (shownView is ListView shownList) shownList.ProcessSelectedItem -= View_ProcessSelectedItem;
            }
            foreach (Control c in viewPanel.Controls.Cast<Control>().ToList())
            {
                viewPanel.Controls.Remove(c);
                if (shownView != view) c.Dispose();
            }
            shownView = view;
            if (view != null)
            {
                view.CreateControls();
                if (view.Control is Control control)
                {
                    control.Dock = DockStyle.Fill;
                    viewPanel.Controls.Add(control);
                    if (control is XafListGrid grid) grid.RowActivated += (s, e) => ProcessCurrentObject();
                }
                view.SelectionChanged += View_SelectionChanged;
                view.CurrentObjectChanged += View_SelectionChanged;
                view.Closed += View_Closed;
                if (view is ListView list)
                {
                    list.ProcessSelectedItem -= View_ProcessSelectedItem;
                    list.ProcessSelectedItem += View_ProcessSelectedItem;
                }
                if (!isMain && window.Context != TemplateContext.LogonWindow) Text = view.Caption;
                ApplyStandardActionStates();
            }
            RebuildActions();
            UpdateStatus();
            window.GetController<WindowTemplateController>()?.UpdateWindowStatusMessage();
        }

        /// <summary>The list editor's double click or Enter opens the current object as the host's list grid does.</summary>
        private void View_ProcessSelectedItem(object sender, CustomProcessSelectedItemEventArgs e)
        {
            if (e.Handled) return;
            e.Handled = true;
            ProcessCurrentObject();
        }

        private void View_SelectionChanged(object sender, EventArgs e) => RebuildActionsLater();

        /// <summary>A closed root view closes its window (Save and Close, Close).</summary>
        private void View_Closed(object sender, EventArgs e)
        {
            if (!isMain && !window.IsClosed) BeginInvokeSafe(() => window.Close());
        }

        private void ProcessCurrentObject()
        {
            var controller = window.GetController<ListViewProcessCurrentObjectController>();
            if (controller != null && controller.ProcessCurrentObjectAction.Available)
                Run(() => controller.ProcessCurrentObjectAction.DoExecute());
        }

        /// <summary>Standard actions by view kind and by the logged-on user's permissions (plainest form: type-level).</summary>
        private void ApplyStandardActionStates()
        {
            var view = window.View as ObjectView;
            var type = view?.ObjectTypeInfo?.Type;
            var strategy = window.Application?.Security as SecurityStrategy;
            bool secured = strategy != null && strategy.IsAuthenticated && type != null;
            bool canCreate = !secured || strategy.CanCreate(view.ObjectSpace, type);
            bool canWrite = !secured || strategy.CanWrite(view.ObjectSpace, type);
            bool canDelete = !secured || strategy.CanDelete(view.ObjectSpace, type);
            foreach (var modifications in window.GetControllers<ModificationsController>())
                foreach (var a in new ActionBase[] { modifications.SaveAction, modifications.SaveAndCloseAction, modifications.SaveAndNewAction, modifications.CancelAction })
                {
                    a.Active["Host: detail view"] = view is DetailView;
                    a.Active["Host: security"] = canWrite || canCreate;
                }
            foreach (var newController in window.GetControllers<NewObjectViewController>())
                newController.NewObjectAction.Active["Host: security"] = canCreate;
            foreach (var delete in window.GetControllers<DeleteObjectsViewController>())
            {
                delete.DeleteAction.Active["Host: security"] = canDelete;
                if (string.IsNullOrEmpty(delete.DeleteAction.ConfirmationMessage)) delete.DeleteAction.ConfirmationMessage = "Delete the selected object(s)?";
            }
            if (view is DetailView dv)
                dv.AllowEdit["Host: security"] = view.ObjectSpace == null || view.ObjectSpace.IsNewObject(view.CurrentObject) ? canCreate || canWrite : canWrite;
        }

        // ------------------------------------------------------------------ actions

        private void RebuildActionsLater()
        {
            if (rebuildPending || IsDisposed) return;
            rebuildPending = true;
            BeginInvokeSafe(() => { rebuildPending = false; RebuildActions(); });
        }

        private void BeginInvokeSafe(Action action)
        {
            if (IsDisposed) return;
            if (IsHandleCreated) BeginInvoke(action);
            else action();
        }

        /// <summary>The active actions of the frame's controllers. An action without a caption of its own in a category of
        /// the product's (no action container shows it) is run from code only and not shown.</summary>
        private IEnumerable<ActionBase> FrameActions()
            => window.Controllers.ToList().Where(c => c.IsActivated).SelectMany(c => c.Actions)
                .Where(a => a.Active.ResultValue && a.Category != "ViewsNavigation" && a.Id != "ListViewShowObject")
                .Where(a => a.HasOwnCaption || Enum.IsDefined(typeof(DevExpress.Persistent.Base.PredefinedCategory), a.Category ?? string.Empty));

        private void RebuildActions()
        {
            if (IsDisposed) return;
            foreach (var a in watchedActions) a.Changed -= Action_Changed;
            watchedActions.Clear();
            toolStrip.SuspendLayout();
            foreach (ToolStripItem item in toolStrip.Items.Cast<ToolStripItem>().ToList()) item.Dispose();
            toolStrip.Items.Clear();
            foreach (Control c in buttonPanel.Controls.Cast<Control>().ToList()) c.Dispose();
            buttonPanel.Controls.Clear();
            // Right to left: the accept action ends up left of the cancel action.
            foreach (var action in FrameActions().Reverse())
            {
                watchedActions.Add(action);
                action.Changed += Action_Changed;
                // The dialog's Close is only offered when there is no OK.
                if (action.Id == "DialogClose" && FrameActions().Any(x => x.Id == "DialogOK")) continue;
                if (action.Category == "PopupActions") AddButton(action);
            }
            foreach (var action in FrameActions())
                if (action.Category != "PopupActions") AddToolItem(action);
            toolStrip.ResumeLayout();
            toolStrip.Visible = toolStrip.Items.Count > 0;
            buttonPanel.Visible = buttonPanel.Controls.Count > 0;
        }

        private void Action_Changed(object sender, ActionChangedEventArgs e) => RebuildActionsLater();

        private void AddButton(ActionBase action)
        {
            var button = new Button { Text = DisplayCaption(action), AutoSize = true, Enabled = action.Enabled.ResultValue, Tag = action };
            button.Click += (s, e) => Execute(action, null);
            buttonPanel.Controls.Add(button);
            if (action.Id == "Logon" || action.Id == "DialogOK") AcceptButton = button;
            if (action.Id == "Cancel" && window.Context == TemplateContext.LogonWindow || action.Id == "DialogCancel") CancelButton = button;
            action.RaiseCustomizeControl(button);
        }

        private void AddToolItem(ActionBase action)
        {
            ToolStripItem item;
            switch (action)
            {
                case SingleChoiceAction choice when choice.Items.Count > 0:
                    var dropDown = new ToolStripDropDownButton(DisplayCaption(action));
                    foreach (var choiceItem in choice.Items) AddChoiceItem(dropDown.DropDownItems, choice, choiceItem);
                    item = dropDown;
                    break;
                case ParametrizedAction parametrized:
                    var box = new ToolStripTextBox { ToolTipText = action.ToolTip ?? action.Caption, AutoSize = false, Width = 160 };
                    box.Text = parametrized.Value?.ToString() ?? string.Empty;
                    box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Execute(action, box.Text); };
                    toolStrip.Items.Add(new ToolStripLabel(DisplayCaption(action)));
                    item = box;
                    break;
                default:
                    item = new ToolStripButton(DisplayCaption(action));
                    item.Click += (s, e) => Execute(action, null);
                    break;
            }
            item.ToolTipText = action.ToolTip ?? item.ToolTipText;
            item.Enabled = action.Enabled.ResultValue;
            item.Tag = action;
            toolStrip.Items.Add(item);
            action.RaiseCustomizeControl(item);
        }

        /// <summary>The caption; an action without one shows its id split into words ("SaveAndClose" -> "Save And Close").</summary>
        private static string DisplayCaption(ActionBase action)
        {
            var caption = action.Caption ?? string.Empty;
            if (caption != action.Id) return caption;
            return System.Text.RegularExpressions.Regex.Replace(caption, "(?<=[a-z])(?=[A-Z])", " ");
        }

        private void AddChoiceItem(ToolStripItemCollection items, SingleChoiceAction action, ChoiceActionItem choiceItem)
        {
            if (!choiceItem.Active.ResultValue) return;
            var menuItem = new ToolStripMenuItem(choiceItem.Caption) { Enabled = choiceItem.Enabled.ResultValue, Tag = choiceItem };
            if (choiceItem.Items.Count > 0)
                foreach (var sub in choiceItem.Items) AddChoiceItem(menuItem.DropDownItems, action, sub);
            else
                menuItem.Click += (s, e) => Execute(action, choiceItem);
            items.Add(menuItem);
        }

        /// <summary>Runs the action's DoExecute (after its confirmation message), so the controllers do the work.</summary>
        private void Execute(ActionBase action, object parameter)
        {
            var confirmation = action.GetFormattedConfirmationMessage();
            if (!string.IsNullOrEmpty(confirmation)
                && MessageBox.Show(this, confirmation, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            Run(() =>
            {
                // The focused editor's value counts too (Enter in the last field, a click in the tool strip).
                foreach (var editor in (window.View as DetailView)?.GetItems<WinPropertyEditor>() ?? Enumerable.Empty<WinPropertyEditor>()) editor.WritePendingValue();
                switch (action)
                {
                    case SimpleAction simple: simple.DoExecute(); break;
                    case SingleChoiceAction choice: choice.DoExecute(parameter as ChoiceActionItem ?? choice.SelectedItem); break;
                    case ParametrizedAction parametrized: parametrized.DoExecute(ConvertParameter(parametrized, parameter as string)); break;
                    case PopupWindowShowAction popup: popup.ShowPopup(); break;
                }
            });
        }

        private static object ConvertParameter(ParametrizedAction action, string text)
        {
            var type = Nullable.GetUnderlyingType(action.ValueType ?? typeof(string)) ?? action.ValueType ?? typeof(string);
            if (string.IsNullOrEmpty(text)) return type == typeof(string) ? text : null;
            try { return TypeDescriptor.GetConverter(type).ConvertFromString(text); }
            catch (Exception) { return text; }
        }

        private void Run(Action action)
        {
            messageLabel.Visible = false;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (ErrorsInline)
                {
                    messageLabel.Text = (ex.InnerException != null && ex is System.Reflection.TargetInvocationException ? ex.InnerException : ex).Message;
                    messageLabel.Visible = true;
                }
                else if (window.Application is WinApplication app)
                    app.HandleException(ex);
                else
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            if (!IsDisposed)
            {
                (shownView?.Control as PropertyGrid)?.Refresh();
                RebuildActionsLater();
                UpdateStatus();
            }
        }

        /// <summary>Shows a message in the status line for the given time (milliseconds).</summary>
        public void ShowNotification(string message, int duration)
        {
            var label = new ToolStripStatusLabel(message) { ForeColor = Color.DarkGreen, Spring = false };
            statusStrip.Items.Add(label);
            var timer = new Timer { Interval = Math.Max(1000, duration) };
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                if (!IsDisposed) { statusStrip.Items.Remove(label); label.Dispose(); }
            };
            timer.Start();
        }

        private void UpdateStatus()
        {
            var user = (window.Application?.Security as SecurityStrategy)?.UserName;
            var view = window.View;
            // The GridControl in these stubs exposes a DataGridView whose rows are counted here.
            // The real XtraGrid GridControl has no such member; it shows its rows through its
            // views (MainView), so this count relies on the stub alone.
            var count = view is ListView ? ((view.Control as DevExpress.XtraGrid.GridControl)?.DataGridView ?? view.Control as DataGridView)?.Rows.Count : null;
            // Then the messages of WindowTemplateController.CustomizeWindowStatusMessages.
            var messages = window.GetController<WindowTemplateController>()?.StatusMessages ?? new List<string>();
            statusLabel.Text = string.Join("   ", new[] { user == null ? null : "User: " + user, view?.Caption, count == null ? null : count + " object(s)" }.Concat(messages).Where(s => !string.IsNullOrEmpty(s)));
        }

        // ------------------------------------------------------------------ closing

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel || window.IsClosed) return;
            if (window.View is DetailView dv && dv.ObjectSpace != null && dv.ObjectSpace.IsModified && window.Context != TemplateContext.LogonWindow)
            {
                var answer = MessageBox.Show(this, "Do you want to save changes?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel) { e.Cancel = true; return; }
                if (answer == DialogResult.Yes)
                {
                    try { dv.ObjectSpace.CommitChanges(); }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); e.Cancel = true; return; }
                }
                else dv.ObjectSpace.Rollback();
            }
            closingFromForm = true;
            try
            {
                if (!window.Close()) e.Cancel = true;
            }
            finally
            {
                closingFromForm = false;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (var a in watchedActions) a.Changed -= Action_Changed;
            watchedActions.Clear();
            base.OnFormClosed(e);
            if (shownView?.Control is Control c) viewPanel.Controls.Remove(c);
            window.Dispose();
        }
    }

    /// <summary>Creates the plain WinForms control of a view.</summary>
    public static partial class WinViewControls
    {
        public static object CreateControl(View view)
        {
            switch (view)
            {
                case ListView listView: return new XafListGrid(listView);
                case DetailView detailView: return new XafDetailPropertyGrid(detailView);
                default: return new Label { Text = view?.Caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            }
        }

        /// <summary>Reloads a list view's collection on its control's thread (the list editor then shows the new objects).</summary>
        internal static void ReloadLater(ListView view)
        {
            if (!(view.Control is Control control) || control.IsDisposed) return;
            Action reload = () => { if (!view.IsDisposed) view.CollectionSource?.Reload(); };
            if (control.IsHandleCreated && control.InvokeRequired) control.BeginInvoke(reload);
            else reload();
        }

        /// <summary>Plainest secured list: the objects the logged-on user may read (all of them without an authenticated security strategy).</summary>
        internal static List<object> Readable(XafApplication application, IObjectSpace objectSpace, IEnumerable list)
        {
            var objects = list.Cast<object>().ToList();
            var strategy = application?.Security as SecurityStrategy;
            if (strategy == null || !strategy.IsAuthenticated) return objects;
            return objects.Where(o => o == null || strategy.IsGranted(new PermissionRequest(objectSpace, o.GetType(), SecurityOperations.Read, o))).ToList();
        }

        /// <summary>The value of a property path ("Country.Name") of an object, or null.</summary>
        public static object GetValue(object obj, string path)
        {
            foreach (var part in (path ?? string.Empty).Split('.'))
            {
                if (obj == null || part.Length == 0) return obj;
                var property = TypeDescriptor.GetProperties(obj)[part];
                if (property != null) { obj = property.GetValue(obj); continue; }
                var info = obj.GetType().GetProperty(part);
                obj = info?.GetIndexParameters().Length == 0 ? info.GetValue(obj) : null;
            }
            return obj;
        }

        internal static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(TimeSpan) || type == typeof(Guid);
        }
    }

    /// <summary>A list view: one row per object of the collection source, columns from the model (visible columns by
    /// index) or the simple public properties. Double click or Enter opens the current object.
    /// Left out by the stand-in: sorting/grouping from the model, in-place editing, the product's own list editors.</summary>
    public partial class XafListGrid : DataGridView
    {
        private readonly ListView view;
        private readonly List<object> rowObjects = new List<object>();
        private readonly List<(string Path, string Caption)> columns;
        private bool filling;
        private bool reloadPending;

        public XafListGrid(ListView view)
        {
            this.view = view;
            ReadOnly = true;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            MultiSelect = true;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            BackgroundColor = SystemColors.Window;
            columns = GetColumns(view);
            foreach (var (path, caption) in columns)
                Columns.Add(new DataGridViewTextBoxColumn { Name = path, HeaderText = caption, SortMode = DataGridViewColumnSortMode.Automatic });
            if (view.CollectionSource != null)
            {
                view.CollectionSource.CollectionChanged += Source_Changed;
                view.CollectionSource.CollectionReloaded += Source_Changed;
            }
            if (view.ObjectSpace != null) view.ObjectSpace.Committed += ObjectSpace_Committed;
            view.Disposed += (s, e) => Detach();
            Fill();
        }

        /// <summary>Raised on double click or Enter on a row.</summary>
        public event EventHandler RowActivated;

        public ListView View => view;

        private static List<(string, string)> GetColumns(ListView view)
        {
            var result = new List<(string, string)>();
            var modelColumns = view.Model?.Columns;
            if (modelColumns != null)
                foreach (var c in modelColumns.Where(c => (c.Index ?? 0) >= 0).OrderBy(c => c.Index ?? 0))
                    if (!string.IsNullOrEmpty(c.PropertyName)) result.Add((c.PropertyName, c.Caption ?? c.PropertyName));
            if (result.Count == 0 && view.ObjectTypeInfo?.Type is Type type)
                foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(type))
                    if (p.IsBrowsable && WinViewControls.IsSimpleType(p.PropertyType)) result.Add((p.Name, p.DisplayName));
            return result;
        }

        private void Source_Changed(object sender, EventArgs e) => ReloadLater(false);
        private void ObjectSpace_Committed(object sender, EventArgs e) => ReloadLater();

        /// <summary>Reloads the collection source and refills the rows (on the UI thread).</summary>
        public void ReloadLater() => ReloadLater(true);

        private void ReloadLater(bool reloadSource)
        {
            if (IsDisposed || filling) return;
            Action reload = () =>
            {
                reloadPending = false;
                if (IsDisposed || view.IsDisposed) return;
                if (reloadSource && view.CollectionSource != null)
                {
                    filling = true;
                    try { view.CollectionSource.Reload(); } finally { filling = false; }
                }
                Fill();
            };
            if (InvokeRequired) { if (!reloadPending) { reloadPending = true; BeginInvoke(reload); } }
            else reload();
        }

        /// <summary>One row per object of the collection source.</summary>
        public void Fill()
        {
            if (filling) return;
            filling = true;
            try
            {
                var current = view.CurrentObject;
                Rows.Clear();
                rowObjects.Clear();
                var list = view.CollectionSource?.List;
                if (list != null)
                    foreach (var obj in WinViewControls.Readable(view.Application, view.ObjectSpace, list))
                    {
                        rowObjects.Add(obj);
                        var values = columns.Select(c => Format(WinViewControls.GetValue(obj, c.Path))).ToArray();
                        int index = Rows.Add(values);
                        Rows[index].Tag = obj;
                    }
                ClearSelection();
                var row = Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ReferenceEquals(r.Tag, current)) ?? (Rows.Count > 0 ? Rows[0] : null);
                if (row != null)
                {
                    row.Selected = true;
                    CurrentCell = row.Cells.Count > 0 ? row.Cells[0] : null;
                }
            }
            finally
            {
                filling = false;
            }
            UpdateSelection();
        }

        internal static object Format(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case bool b: return b ? "Yes" : "No";
                case DateTime d: return d == DateTime.MinValue ? string.Empty : d.ToString("g");
                case ICollection c when !(value is string): return "(" + c.Count + ")";
                default: return value.ToString();
            }
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            if (!filling) UpdateSelection();
        }

        private void UpdateSelection()
        {
            var selected = SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => r.Tag).Where(o => o != null).ToList();
            if (selected.Count == 0 && CurrentRow?.Tag != null) selected.Add(CurrentRow.Tag);
            view.SetSelection(selected);
        }

        protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
        {
            base.OnCellDoubleClick(e);
            if (e.RowIndex >= 0) RowActivated?.Invoke(this, EventArgs.Empty);
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Enter && CurrentRow != null)
            {
                RowActivated?.Invoke(this, EventArgs.Empty);
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        private void Detach()
        {
            if (view.CollectionSource != null)
            {
                view.CollectionSource.CollectionChanged -= Source_Changed;
                view.CollectionSource.CollectionReloaded -= Source_Changed;
            }
            if (view.ObjectSpace != null) view.ObjectSpace.Committed -= ObjectSpace_Committed;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Detach();
            base.Dispose(disposing);
        }
    }

    /// <summary>A detail view: a PropertyGrid over the current object showing the model's property editors that have no
    /// control of their own (captions from the model), read-only when the view does not allow editing.
    /// Left out by the stand-in: lookups for reference properties, nested list views for collections, the layout groups.</summary>
    public partial class XafDetailPropertyGrid : PropertyGrid
    {
        private readonly DetailView view;

        public XafDetailPropertyGrid(DetailView view)
        {
            this.view = view;
            ToolbarVisible = false;
            PropertySort = PropertySort.NoSort;
            HelpVisible = false;
            view.CurrentObjectChanged += (s, e) => Bind();
            view.AllowEdit.ResultValueChanged += (s, e) => Bind();
            Bind();
        }

        public DetailView View => view;

        private ViewObjectDescriptor shown;

        /// <summary>How many properties the grid lists (-1 without a current object).</summary>
        internal int ShownPropertyCount => shown?.GetProperties().Count ?? -1;

        private void Bind()
        {
            SelectedObject = shown = view.CurrentObject == null ? null : new ViewObjectDescriptor(view.CurrentObject, view);
        }

        protected override void OnPropertyValueChanged(PropertyValueChangedEventArgs e)
        {
            base.OnPropertyValueChanged(e);
            // Keeps the object space's modified flag right for objects that do not report their own changes.
            if (view.ObjectSpace != null && view.CurrentObject != null && !view.ObjectSpace.IsModified)
                view.ObjectSpace.SetModified(view.CurrentObject);
        }
    }

    /// <summary>Shows an object's properties as the detail view's model lists them.</summary>
    internal sealed class ViewObjectDescriptor : CustomTypeDescriptor
    {
        private readonly object target;
        private readonly DetailView view;

        public ViewObjectDescriptor(object target, DetailView view) : base(TypeDescriptor.GetProvider(target).GetTypeDescriptor(target))
        {
            this.target = target;
            this.view = view;
        }

        public override PropertyDescriptorCollection GetProperties() => GetProperties(null);

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var all = TypeDescriptor.GetProperties(target);
            bool readOnly = !view.AllowEdit.ResultValue;
            var result = new List<PropertyDescriptor>();
            var declared = target.GetType().GetProperties().OrderBy(p => p.MetadataToken).Select(p => p.Name).ToList();
            int Position(string name) { var i = declared.IndexOf(name); return i < 0 ? int.MaxValue : i; }
            var items = view.Model?.Items?.OfType<IModelPropertyEditor>().Where(i => (i.Index ?? 0) >= 0)
                .OrderBy(i => i.Index ?? int.MaxValue).ThenBy(i => Position(i.PropertyName)).ToList();
            if (items != null && items.Count > 0)
            {
                // A property whose editor has a control of its own is shown by the layout beside its caption, not here.
                foreach (var item in items.Where(i => !(view.FindItem(i.Id) is WinPropertyEditor { Control: not null })))
                {
                    var p = string.IsNullOrEmpty(item.PropertyName) || item.PropertyName.Contains(".") ? null : all[item.PropertyName];
                    if (p != null) result.Add(new ModelPropertyDescriptor(p, item.Caption ?? p.DisplayName, readOnly || !CanWrite(p.Name), view));
                }
            }
            else
            {
                foreach (PropertyDescriptor p in all.Cast<PropertyDescriptor>().OrderBy(p => Position(p.Name)))
                    if (p.IsBrowsable) result.Add(new ModelPropertyDescriptor(p, p.DisplayName, readOnly || !CanWrite(p.Name), view));
            }
            return new PropertyDescriptorCollection(result.ToArray());
        }

        public override object GetPropertyOwner(PropertyDescriptor pd) => target;

        /// <summary>Member-level write permission of the logged-on user (true without security).</summary>
        private bool CanWrite(string memberName)
        {
            var strategy = view.Application?.Security as SecurityStrategy;
            return strategy == null || !strategy.IsAuthenticated || strategy.CanWrite(view.ObjectSpace, target, memberName);
        }

        private sealed class ModelPropertyDescriptor : PropertyDescriptor
        {
            private readonly PropertyDescriptor inner;
            private readonly string caption;
            private readonly bool readOnly;

            private readonly DetailView view;

            public ModelPropertyDescriptor(PropertyDescriptor inner, string caption, bool readOnly, DetailView view) : base(inner)
            {
                this.inner = inner;
                this.caption = caption;
                this.readOnly = readOnly;
                this.view = view;
            }

            /// <summary>Reference properties to business objects get a drop-down of the objects in the view's object space.</summary>
            public override TypeConverter Converter
                => view?.ObjectSpace != null && typeof(DevExpress.Xpo.PersistentBase).IsAssignableFrom(inner.PropertyType)
                    ? new LookupConverter(view.ObjectSpace, inner.PropertyType)
                    : inner.Converter;

            public override string DisplayName => caption;
            public override string Category => inner.Category;
            public override Type ComponentType => inner.ComponentType;
            public override bool IsReadOnly => readOnly || inner.IsReadOnly;
            public override Type PropertyType => inner.PropertyType;
            public override bool CanResetValue(object component) => false;
            public override object GetValue(object component) => inner.GetValue(Unwrap(component));
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) => inner.SetValue(Unwrap(component), value);
            public override bool ShouldSerializeValue(object component) => false;
            private static object Unwrap(object component) => component is ViewObjectDescriptor d ? d.target : component;
        }

        /// <summary>Lists the objects of a type for a reference property (shown by their ToString).
        /// Left out by the stand-in: the lookup list view of the model (criteria, DataSourceProperty).</summary>
        private sealed class LookupConverter : TypeConverter
        {
            private readonly IObjectSpace objectSpace;
            private readonly Type type;

            public LookupConverter(IObjectSpace objectSpace, Type type)
            {
                this.objectSpace = objectSpace;
                this.type = type;
            }

            private List<object> Objects() => objectSpace.GetObjects(type).Cast<object>().ToList();

            public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => true;
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
                => new StandardValuesCollection(new object[] { null }.Concat(Objects()).ToArray());
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                if (value is string text)
                    return string.IsNullOrEmpty(text) ? null : Objects().FirstOrDefault(o => o.ToString() == text);
                return base.ConvertFrom(context, culture, value);
            }
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                if (destinationType == typeof(string)) return value?.ToString() ?? string.Empty;
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
