// Stand-in for DevExpress XAF actions (DevExpress.ExpressApp.Actions): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DevExpress.ExpressApp.Templates;
using DevExpress.Persistent.Base;

namespace DevExpress.ExpressApp.Actions
{
    public enum SelectionDependencyType { Independent, RequireSingleObject, RequireMultipleObjects }
    public enum ActionChangedType { Caption, ImageName, Active, Enabled, ToolTip, Items, SelectedItem, Shortcut, ConfirmationMessage, Category, PaintStyle, Other }
    public enum SingleChoiceActionItemType { ItemIsOperation, ItemIsMode }
    public enum DefaultItemMode { FirstActiveItem, LastExecutedItem }
    public enum ChoiceActionItemFindType { Recursive, NonRecursive }
    public enum ChoiceActionItemFindTarget { Leaf, Any }
    public enum TargetObjectsCriteriaMode { TrueAtLeastForOne, TrueForAll }
    public enum ActionExecutionContext { Default }
    public enum EmptyItemsBehavior { None, Disable, Deactivate }

    /// <summary>Common part of all actions: caption, image, active/enabled lists and the execute lifecycle.</summary>
    public abstract partial class ActionBase : Component
    {
        private string caption;
        private string imageName;
        private string toolTip;

        protected ActionBase() : this(null, null, (string)null) { }
        protected ActionBase(Controller owner, string id, string category)
        {
            Id = id;
            Category = category;
            Active = new BoolList(true);
            Enabled = new BoolList(true);
            Active.ResultValueChanged += (s, e) => OnChanged(ActionChangedType.Active);
            Enabled.ResultValueChanged += (s, e) => OnChanged(ActionChangedType.Enabled);
            Controller = owner;
            owner?.RegisterAction(this);
        }
        protected ActionBase(Controller owner, string id, PredefinedCategory category) : this(owner, id, category.ToString()) { }

        public string Id { get; set; }
        public string Category { get; set; }
        public Controller Controller { get; private set; }
        internal void SetController(Controller controller)
        {
            Controller = controller;
            controller?.RegisterAction(this);
        }
        public XafApplication Application => Controller?.Application;
        public BoolList Active { get; }
        public BoolList Enabled { get; }
        public string Caption { get => caption ?? Id; set { caption = value; OnChanged(ActionChangedType.Caption); } }
        /// <summary>Whether a caption was set (else Caption is the id).</summary>
        internal bool HasOwnCaption => caption != null;
        public string ImageName { get => imageName; set { imageName = value; OnChanged(ActionChangedType.ImageName); } }
        public string ToolTip { get => toolTip; set { toolTip = value; OnChanged(ActionChangedType.ToolTip); } }
        public string ConfirmationMessage { get; set; }
        public string Shortcut { get; set; }
        public ActionItemPaintStyle PaintStyle { get; set; } = ActionItemPaintStyle.Default;
        public SelectionDependencyType SelectionDependencyType { get; set; } = SelectionDependencyType.Independent;
        public Type TargetObjectType { get; set; }
        public ViewType TargetViewType { get; set; } = ViewType.Any;
        public Nesting TargetViewNesting { get; set; } = Nesting.Any;
        public string TargetViewId { get; set; }
        public string TargetObjectsCriteria { get; set; }
        public TargetObjectsCriteriaMode TargetObjectsCriteriaMode { get; set; }
        public bool QuickAccess { get; set; }
        public object Tag { get; set; }
        public string DiagnosticInfo { get; set; }
        public bool IsDisposed { get; private set; }

        private ISelectionContext selectionContext;
        /// <summary>Where the selected objects come from: set by the UI, else the controller's view (a window controller: its window's view).</summary>
        public ISelectionContext SelectionContext
        {
            get => selectionContext ?? (Controller as ViewController)?.View ?? Controller?.Frame?.View;
            set => selectionContext = value;
        }
        /// <summary>The objects the action works on: the selection of the selection context.</summary>
        public IList SelectionContextObjects => SelectionContext?.SelectedObjects ?? (IList)new object[0];

        private int updateCount;
        public bool IsUpdating => updateCount > 0;
        public void BeginUpdate() => updateCount++;
        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0) OnChanged(ActionChangedType.Other);
        }
        public View View => (Controller as ViewController)?.View ?? Controller?.Frame?.View;

        public event EventHandler<CancelEventArgs> Executing;
        public event EventHandler<ActionBaseEventArgs> Executed;
        public event EventHandler<ActionBaseEventArgs> ExecuteCompleted;
        public event EventHandler<ActionBaseEventArgs> ProcessCreatedView;
        public event EventHandler<ActionChangedEventArgs> Changed;
        public event EventHandler<CustomizeControlEventArgs> CustomizeControl;
        public event EventHandler<HandleExceptionEventArgs> HandleException;

        public bool Available => Active.ResultValue && Enabled.ResultValue;

        /// <summary>True when the view fits TargetViewType, TargetViewNesting, TargetViewId and TargetObjectType.</summary>
        public bool FitsView(View view)
        {
            if (view == null) return true;
            if (!string.IsNullOrEmpty(TargetViewId) && !TargetViewId.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Contains(view.Id)) return false;
            if (TargetViewType == ViewType.ListView && !(view is ListView)) return false;
            if (TargetViewType == ViewType.DetailView && !(view is DetailView)) return false;
            if (TargetViewNesting == Nesting.Root && !view.IsRoot) return false;
            if (TargetViewNesting == Nesting.Nested && view.IsRoot) return false;
            if (TargetObjectType != null)
            {
                var t = view.ObjectTypeCore;
                if (t == null || !TargetObjectType.IsAssignableFrom(t)) return false;
            }
            return true;
        }

        protected void OnChanged(ActionChangedType type) { if (updateCount == 0) Changed?.Invoke(this, new ActionChangedEventArgs(type)); }
        /// <summary>Called by the UI when it creates the control that shows this action.</summary>
        public void RaiseCustomizeControl(object control) => CustomizeControl?.Invoke(this, new CustomizeControlEventArgs(control));

        public string GetFormattedConfirmationMessage()
        {
            var msg = ConfirmationMessage;
            if (string.IsNullOrEmpty(msg)) return msg;
            var current = View?.CurrentObject;
            try { return string.Format(msg, current); } catch (FormatException) { return msg; }
        }

        /// <summary>Runs an execution: Executing (cancelable), the action's own Execute event, then Executed / ExecuteCompleted and showing the created view.</summary>
        protected bool ExecuteCore(Func<ActionBaseEventArgs> createArgs, Action<ActionBaseEventArgs> raiseExecute)
        {
            if (!Available) return false;
            var cancel = new CancelEventArgs();
            Executing?.Invoke(this, cancel);
            if (cancel.Cancel) return false;
            var args = createArgs();
            try
            {
                raiseExecute(args);
            }
            catch (Exception ex)
            {
                var he = new HandleExceptionEventArgs(ex);
                HandleException?.Invoke(this, he);
                if (!he.Handled) throw;
                return false;
            }
            Executed?.Invoke(this, args);
            if (args.ShowViewParameters.CreatedView != null)
            {
                ProcessCreatedView?.Invoke(this, args);
                Application?.ShowViewStrategy?.ShowView(args.ShowViewParameters, new ShowViewSource(Controller?.Frame, this));
            }
            ExecuteCompleted?.Invoke(this, args);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            IsDisposed = true;
            base.Dispose(disposing);
        }
        public override string ToString() => Id;
    }

    public partial class HandleExceptionEventArgs : HandledEventArgs
    {
        public HandleExceptionEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
    }

    public delegate void SimpleActionExecuteEventHandler(object sender, SimpleActionExecuteEventArgs e);
    public delegate void SingleChoiceActionExecuteEventHandler(object sender, SingleChoiceActionExecuteEventArgs e);
    public delegate void ParametrizedActionExecuteEventHandler(object sender, ParametrizedActionExecuteEventArgs e);
    public delegate void PopupWindowShowActionExecuteEventHandler(object sender, PopupWindowShowActionExecuteEventArgs e);
    public delegate void CustomizePopupWindowParamsEventHandler(object sender, CustomizePopupWindowParamsEventArgs e);

    /// <summary>A button: a click runs DoExecute which raises Execute.</summary>
    public partial class SimpleAction : ActionBase
    {
        public SimpleAction() { }
        public SimpleAction(IContainer container) { container?.Add(this); }
        public SimpleAction(Controller owner, string id, string category) : base(owner, id, category) { }
        public SimpleAction(Controller owner, string id, PredefinedCategory category) : base(owner, id, category) { }

        public event SimpleActionExecuteEventHandler Execute;

        public bool DoExecute()
            => ExecuteCore(() => new SimpleActionExecuteEventArgs(this, SelectionContextObjects), a => Execute?.Invoke(this, (SimpleActionExecuteEventArgs)a));
    }

    /// <summary>An action with a list of items to choose from.</summary>
    public partial class SingleChoiceAction : ActionBase
    {
        private ChoiceActionItem selectedItem;

        public SingleChoiceAction() { Items = new ChoiceActionItemCollection(null); }
        public SingleChoiceAction(IContainer container) : this() { container?.Add(this); }
        public SingleChoiceAction(Controller owner, string id, string category) : base(owner, id, category) { Items = new ChoiceActionItemCollection(null); }
        public SingleChoiceAction(Controller owner, string id, PredefinedCategory category) : base(owner, id, category) { Items = new ChoiceActionItemCollection(null); }

        public ChoiceActionItemCollection Items { get; }
        public SingleChoiceActionItemType ItemType { get; set; } = SingleChoiceActionItemType.ItemIsMode;
        public DefaultItemMode DefaultItemMode { get; set; }
        public EmptyItemsBehavior EmptyItemsBehavior { get; set; }
        public bool ShowItemsOnClick { get; set; }
        public ChoiceActionItem SelectedItem
        {
            get => selectedItem;
            set { selectedItem = value; SelectedItemChanged?.Invoke(this, EventArgs.Empty); OnChanged(ActionChangedType.SelectedItem); }
        }
        public int SelectedIndex
        {
            get => selectedItem == null ? -1 : Items.IndexOf(selectedItem);
            set => SelectedItem = value >= 0 && value < Items.Count ? Items[value] : null;
        }

        public event SingleChoiceActionExecuteEventHandler Execute;
        public event EventHandler SelectedItemChanged;

        public ChoiceActionItem FindItemByID(string id) => Items.FindItemByID(id);

        public bool DoExecute(ChoiceActionItem selectedItem)
        {
            if (ItemType == SingleChoiceActionItemType.ItemIsMode) SelectedItem = selectedItem;
            return ExecuteCore(() => new SingleChoiceActionExecuteEventArgs(this, SelectionContextObjects, selectedItem),
                a => Execute?.Invoke(this, (SingleChoiceActionExecuteEventArgs)a));
        }
    }

    /// <summary>An action with an input value (e.g. a search box).</summary>
    public partial class ParametrizedAction : ActionBase
    {
        private object value;
        public ParametrizedAction() { }
        public ParametrizedAction(IContainer container) { container?.Add(this); }
        public ParametrizedAction(Controller container, string id, string actionCategory, Type parameterType) : base(container, id, actionCategory) { ValueType = parameterType; }
        public ParametrizedAction(Controller owner, string id, PredefinedCategory category, Type valueType) : base(owner, id, category) { ValueType = valueType; }

        public Type ValueType { get; set; }
        public object Value { get => value; set { this.value = value; ValueChanged?.Invoke(this, EventArgs.Empty); } }
        public string NullValuePrompt { get; set; }
        public string ShortCaption { get; set; }
        public string EditMask { get; set; }

        public event ParametrizedActionExecuteEventHandler Execute;
        public event EventHandler ValueChanged;

        public bool DoExecute(object value)
        {
            Value = value;
            return ExecuteCore(() => new ParametrizedActionExecuteEventArgs(this, SelectionContextObjects, value),
                a => Execute?.Invoke(this, (ParametrizedActionExecuteEventArgs)a));
        }
    }

    /// <summary>An action that shows a popup window; accepting it raises Execute.</summary>
    public partial class PopupWindowShowAction : ActionBase
    {
        public PopupWindowShowAction() { }
        public PopupWindowShowAction(IContainer container) { container?.Add(this); }
        public PopupWindowShowAction(Controller owner, string id, string category) : base(owner, id, category) { }
        public PopupWindowShowAction(Controller owner, string id, PredefinedCategory category) : base(owner, id, category) { }

        public string AcceptButtonCaption { get; set; }
        public string CancelButtonCaption { get; set; }
        public bool IsModal { get; set; } = true;

        public event CustomizePopupWindowParamsEventHandler CustomizePopupWindowParams;
        public event PopupWindowShowActionExecuteEventHandler Execute;
        public event EventHandler Cancel;

        /// <summary>The popup's parameters for a caller that shows the view itself with their dialog controller: OK runs
        /// the action with the dialog's window, Cancel raises Cancel.</summary>
        public CustomizePopupWindowParamsEventArgs GetPopupWindowParams()
        {
            var e = CreatePopupWindowParams();
            var dialog = e.DialogController;
            dialog.Accepting += (s, a) => DoExecute(dialog.Window);
            dialog.Cancelling += (s, a) => DoCancel();
            return e;
        }
        /// <summary>Asks the handlers for the view to show in the popup.</summary>
        private CustomizePopupWindowParamsEventArgs CreatePopupWindowParams()
        {
            var e = new CustomizePopupWindowParamsEventArgs(this, Application);
            CustomizePopupWindowParams?.Invoke(this, e);
            return e;
        }

        /// <summary>Runs the accept part: raises Execute with the popup window (called when the user accepts).</summary>
        public bool DoExecute(Window popupWindow)
        {
            return ExecuteCore(() => new PopupWindowShowActionExecuteEventArgs(this, SelectionContextObjects, popupWindow),
                a => Execute?.Invoke(this, (PopupWindowShowActionExecuteEventArgs)a));
        }
        public void DoCancel() => Cancel?.Invoke(this, EventArgs.Empty);

        /// <summary>Shows the popup window with OK and Cancel (modal, through the UI host); OK runs Execute and closes the
        /// window unless a handler set CanCloseWindow to false; Cancel raises Cancel. Without a UI host it is accepted at once.</summary>
        public void ShowPopup()
        {
            var p = CreatePopupWindowParams();
            if (p.View == null) return;
            var dialog = p.DialogController ?? Application?.CreateController<DialogController>() ?? new DialogController();
            if (AcceptButtonCaption != null) dialog.AcceptAction.Caption = AcceptButtonCaption;
            if (CancelButtonCaption != null) dialog.CancelAction.Caption = CancelButtonCaption;
            var window = Application != null
                ? Application.CreateWindow(p.Context, new List<Controller> { dialog }, true, false)
                : new Window(null, p.Context, new List<Controller> { dialog }, false, true);
            window.SetView(p.View);
            bool canClose = true;
            PopupWindowShowActionExecuteEventHandler lastHandler = (s, e) => canClose = e.CanCloseWindow;
            dialog.Accepting += (s, e) =>
            {
                canClose = true;
                Execute += lastHandler;
                try { DoExecute(window); }
                finally { Execute -= lastHandler; }
                if (!canClose) e.Cancel = true;
            };
            dialog.Cancelling += (s, e) => DoCancel();
            if (Application?.ShowViewStrategy?.TryShowWindow(window, IsModal) == true) return;
            // When no strategy shows windows, this stub runs Execute straight away on the unshown
            // window, as if OK were pressed. In XAF, a popup action's Execute runs only when the
            // user accepts the popup window.
            DoExecute(window);
        }
    }

    /// <summary>The actions of a controller.</summary>
    public partial class ActionList : List<ActionBase>
    {
        public ActionList() { }
        public ActionList(IEnumerable<ActionBase> actions) : base(actions) { }
        public ActionBase this[string id] => this.FirstOrDefault(a => a.Id == id);
        public ActionBase Find(string id) => this[id];
    }

    // --- items ---

    /// <summary>An item of a single choice action (may have sub-items).</summary>
    public partial class ChoiceActionItem
    {
        private string caption;
        public ChoiceActionItem()
        {
            Items = new ChoiceActionItemCollection(this);
            Active = new BoolList(true);
            Enabled = new BoolList(true);
        }
        public ChoiceActionItem(string caption, object data) : this(null, caption, data) { }
        public ChoiceActionItem(string id, string caption, object data) : this()
        {
            Id = id ?? caption;
            this.caption = caption;
            Data = data;
        }
        public ChoiceActionItem(string caption) : this(caption, null) { }

        public string Id { get; set; }
        public string Caption { get => caption ?? Id; set => caption = value; }
        public object Data { get; set; }
        public string ImageName { get; set; }
        public string ToolTip { get; set; }
        public string Shortcut { get; set; }
        public bool BeginGroup { get; set; }
        public bool IsHierarchical() => Items.Count > 0;
        public ChoiceActionItem ParentItem { get; internal set; }
        public ChoiceActionItemCollection Items { get; }
        public BoolList Active { get; }
        public BoolList Enabled { get; }
        public object Model { get; set; }
        public string GetIdPath() => ParentItem == null ? Id : ParentItem.GetIdPath() + "/" + Id;
        public override string ToString() => Caption;
    }

    public partial class ChoiceActionItemCollection : Collection<ChoiceActionItem>
    {
        private readonly ChoiceActionItem owner;
        public ChoiceActionItemCollection(ChoiceActionItem owner) { this.owner = owner; }

        protected override void InsertItem(int index, ChoiceActionItem item)
        {
            item.ParentItem = owner;
            base.InsertItem(index, item);
        }
        protected override void SetItem(int index, ChoiceActionItem item)
        {
            item.ParentItem = owner;
            base.SetItem(index, item);
        }
        public void AddRange(IEnumerable<ChoiceActionItem> items) { foreach (var i in items) Add(i); }
        public void ForEach(Action<ChoiceActionItem> action) { foreach (var i in this.ToList()) action(i); }
        public ChoiceActionItem FindItemByID(string id)
        {
            foreach (var i in this)
            {
                if (i.Id == id) return i;
                var sub = i.Items.FindItemByID(id);
                if (sub != null) return sub;
            }
            return null;
        }
        public ChoiceActionItem Find(object data) => Find(data, ChoiceActionItemFindType.Recursive, ChoiceActionItemFindTarget.Any);
        public ChoiceActionItem Find(object data, ChoiceActionItemFindType findType, ChoiceActionItemFindTarget findTarget)
        {
            foreach (var i in this)
            {
                if (Equals(i.Data, data) && (findTarget == ChoiceActionItemFindTarget.Any || i.Items.Count == 0)) return i;
                if (findType == ChoiceActionItemFindType.Recursive)
                {
                    var sub = i.Items.Find(data, findType, findTarget);
                    if (sub != null) return sub;
                }
            }
            return null;
        }
        public IEnumerable<ChoiceActionItem> GetItems<T>() => this.Where(i => i.Data is T);
    }

    // --- event args ---

    /// <summary>Arguments of an action execution: the selected objects and the view to show afterwards.</summary>
    public partial class ActionBaseEventArgs : EventArgs
    {
        public ActionBaseEventArgs(ActionBase action) : this(action, action?.SelectionContextObjects) { }
        public ActionBaseEventArgs(ActionBase action, IList selectedObjects)
        {
            Action = action;
            SelectedObjects = selectedObjects ?? new object[0];
            ShowViewParameters = new ShowViewParameters();
        }
        public ActionBase Action { get; }
        public ShowViewParameters ShowViewParameters { get; }
        public IList SelectedObjects { get; }
        public object CurrentObject => SelectedObjects.Count > 0 ? SelectedObjects[0] : null;
    }

    public partial class SimpleActionExecuteEventArgs : ActionBaseEventArgs
    {
        public SimpleActionExecuteEventArgs(ActionBase action, IList selectedObjects) : base(action, selectedObjects) { }
        public SimpleActionExecuteEventArgs(ActionBase action, object currentObject) : base(action, currentObject == null ? new object[0] : new[] { currentObject }) { }
    }

    public partial class SingleChoiceActionExecuteEventArgs : SimpleActionExecuteEventArgs
    {
        public SingleChoiceActionExecuteEventArgs(ActionBase action, IList selectedObjects, ChoiceActionItem selectedChoiceActionItem)
            : base(action, selectedObjects) { SelectedChoiceActionItem = selectedChoiceActionItem; }
        public ChoiceActionItem SelectedChoiceActionItem { get; }
    }

    public partial class ParametrizedActionExecuteEventArgs : SimpleActionExecuteEventArgs
    {
        public ParametrizedActionExecuteEventArgs(ActionBase action, IList selectedObjects, object parameterCurrentValue)
            : base(action, selectedObjects) { ParameterCurrentValue = parameterCurrentValue; }
        public object ParameterCurrentValue { get; }
    }

    public partial class PopupWindowShowActionExecuteEventArgs : SimpleActionExecuteEventArgs
    {
        public PopupWindowShowActionExecuteEventArgs(ActionBase action, IList selectedObjects, Window popupWindow)
            : base(action, selectedObjects) { PopupWindow = popupWindow; }
        public Window PopupWindow { get; }
        public View PopupWindowView => PopupWindow?.View;
        public object PopupWindowViewCurrentObject => PopupWindowView?.CurrentObject;
        public IList PopupWindowViewSelectedObjects => PopupWindowView?.SelectedObjects ?? new object[0];
        public bool CanCloseWindow { get; set; } = true;
    }

    public partial class CustomizePopupWindowParamsEventArgs : EventArgs
    {
        public CustomizePopupWindowParamsEventArgs(PopupWindowShowAction action, XafApplication application)
        {
            Action = action;
            Application = application;
            DialogController = application?.CreateController<DialogController>() ?? new DialogController();
        }
        public PopupWindowShowAction Action { get; }
        public XafApplication Application { get; }
        public View View { get; set; }
        public DialogController DialogController { get; set; }
        public TemplateContext Context { get; set; } = TemplateContext.PopupWindow;
        public bool IsSizeable { get; set; } = true;
        public System.Drawing.Size Size { get; set; }
        public bool Maximized { get; set; }
    }

    public partial class ActionChangedEventArgs : EventArgs
    {
        public ActionChangedEventArgs(ActionChangedType changedPropertyType) { ChangedPropertyType = changedPropertyType; }
        public ActionChangedType ChangedPropertyType { get; }
    }

    public partial class CustomizeControlEventArgs : EventArgs
    {
        public CustomizeControlEventArgs(object control) { Control = control; }
        public object Control { get; }
    }
}
