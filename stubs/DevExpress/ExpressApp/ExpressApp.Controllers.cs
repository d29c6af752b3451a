// Stand-in for DevExpress XAF controllers, frames and bool lists (DevExpress.ExpressApp; DialogControllerAcceptingEventArgs of DevExpress.ExpressApp.SystemModule): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Utils;
using DevExpress.Data.Filtering;

namespace DevExpress.ExpressApp
{
    /// <summary>Named bool entries; the result is true when all entries are true (or the list is empty).</summary>
    public partial class BoolList
    {
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, bool> items = new Dictionary<string, bool>();
        private readonly bool trueWhenEmpty;
        private int updateCount;
        private bool lastResult;

        public BoolList() : this(true) { }
        public BoolList(bool trueWhenEmpty)
        {
            this.trueWhenEmpty = trueWhenEmpty;
            lastResult = trueWhenEmpty;
        }

        public bool this[string key]
        {
            get => items.TryGetValue(key, out var v) ? v : ResultValue;
            set => SetItemValue(key, value);
        }
        public int Count => keys.Count;
        /// <summary>
        /// Entries are always combined with AND in this stub, whereas the library's BoolList can
        /// also be created with an OR operator type, which changes how ResultValue combines them.
        /// </summary>
        public bool ResultValue => keys.Count == 0 ? trueWhenEmpty : keys.All(k => items[k]);
        public IEnumerable<string> GetKeys() => keys.ToArray();
        public bool Contains(string key) => items.ContainsKey(key);

        public void SetItemValue(string key, bool value)
        {
            if (items.TryGetValue(key, out var old) && old == value) return;
            if (!items.ContainsKey(key)) keys.Add(key);
            items[key] = value;
            OnChanged();
        }
        public bool RemoveItem(string key)
        {
            if (!items.Remove(key)) return false;
            keys.Remove(key);
            OnChanged();
            return true;
        }
        public void Clear()
        {
            if (keys.Count == 0) return;
            keys.Clear();
            items.Clear();
            OnChanged();
        }
        public void BeginUpdate() => updateCount++;
        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0) OnChanged();
        }

        public event EventHandler<EventArgs> Changed;
        public event EventHandler<BoolValueChangedEventArgs> ResultValueChanged;

        private void OnChanged()
        {
            if (updateCount > 0) return;
            Changed?.Invoke(this, EventArgs.Empty);
            var result = ResultValue;
            if (result != lastResult)
            {
                var old = lastResult;
                lastResult = result;
                ResultValueChanged?.Invoke(this, new BoolValueChangedEventArgs(old, result));
            }
        }

        public static implicit operator bool(BoolList list) => list != null && list.ResultValue;
        public override string ToString() => ResultValue.ToString();
    }

    public partial class BoolValueChangedEventArgs : EventArgs
    {
        public BoolValueChangedEventArgs(bool oldValue, bool newValue) { OldValue = oldValue; NewValue = newValue; }
        public bool OldValue { get; }
        public bool NewValue { get; }
    }

    /// <summary>Base of all XAF controllers: owns actions, is activated/deactivated with its frame.</summary>
    public partial class Controller : Component, ISupportUpdate
    {
        private Frame frame;
        private XafApplication application;
        private bool isActivated;
        private string name;

        public Controller()
        {
            Active = new BoolList(true);
            Enabled = new BoolList(true);
            Actions = new ActionList();
            Active.ResultValueChanged += (s, e) => UpdateActivation();
        }
        public Controller(IContainer container) : this() { container?.Add(this); }

        public BoolList Active { get; }
        public BoolList Enabled { get; }
        public ActionList Actions { get; }
        public string Name { get => name ?? GetType().FullName; set => name = value; }
        public object Tag { get; set; }
        public Frame Frame => frame;
        public XafApplication Application
        {
            get => application ?? frame?.Application;
            set => application = value;
        }
        public bool IsActivated => isActivated;

        /// <summary>Defers the Changed notifications of the controller's actions until EndUpdate.</summary>
        public void BeginUpdate() { foreach (var a in Actions) a.BeginUpdate(); }
        public void EndUpdate() { foreach (var a in Actions) a.EndUpdate(); }

        public event EventHandler Activated;
        public event EventHandler Deactivated;
        public event EventHandler FrameAssigned;
        public event EventHandler AfterConstruction;
        public event EventHandler<ApplicationChangedEventArgs> ApplicationChanged;

        /// <summary>Registers the actions placed in the designer container (InitializeComponent).</summary>
        protected void RegisterActions(IContainer container)
        {
            if (container == null) return;
            foreach (var action in container.Components.OfType<ActionBase>()) action.SetController(this);
        }
        protected void RegisterActions(params ActionBase[] actions)
        {
            foreach (var action in actions) action?.SetController(this);
        }

        /// <summary>Registers an action created with this controller as owner.</summary>
        internal void RegisterAction(ActionBase action)
        {
            if (Actions.Contains(action)) return;
            Actions.Add(action);
            action.Active.SetItemValue(ControllerActiveKey, isActivated);
        }

        public virtual void SetFrame(Frame frame)
        {
            if (this.frame == frame) return;
            if (isActivated) Deactivate();
            this.frame = frame;
            if (frame != null)
            {
                OnFrameAssigned();
                FrameAssigned?.Invoke(this, EventArgs.Empty);
            }
        }
        public void SetApplication(XafApplication application)
        {
            this.application = application;
            ApplicationChanged?.Invoke(this, new ApplicationChangedEventArgs(application));
        }

        protected virtual void OnFrameAssigned() { }
        protected virtual void OnActivated() { }
        protected virtual void OnDeactivated() { }
        protected virtual void OnAfterConstruction() { AfterConstruction?.Invoke(this, EventArgs.Empty); }
        private bool afterConstructionRaised;
        /// <summary>Raised once, after construction and before the frame is assigned.</summary>
        internal void RaiseAfterConstruction()
        {
            if (afterConstructionRaised) return;
            afterConstructionRaised = true;
            OnAfterConstruction();
        }

        /// <summary>Whether the controller's own conditions allow it to run in its current frame.</summary>
        protected virtual bool CanActivate() => frame != null;

        internal void UpdateActivation()
        {
            bool shouldBeActive = Active.ResultValue && CanActivate();
            if (shouldBeActive && !isActivated) Activate();
            else if (!shouldBeActive && isActivated) Deactivate();
        }
        private const string ControllerActiveKey = "Controller active";
        private void Activate()
        {
            isActivated = true;
            foreach (var a in Actions) a.Active.SetItemValue(ControllerActiveKey, true);
            OnActivated();
            Activated?.Invoke(this, EventArgs.Empty);
        }
        private void Deactivate()
        {
            isActivated = false;
            OnDeactivated();
            foreach (var a in Actions) a.Active.SetItemValue(ControllerActiveKey, false);
            Deactivated?.Invoke(this, EventArgs.Empty);
        }
        internal void DeactivateIfActive()
        {
            if (isActivated) Deactivate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (isActivated) Deactivate();
                foreach (var action in Actions.ToList()) action.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public partial class ApplicationChangedEventArgs : EventArgs
    {
        public ApplicationChangedEventArgs(XafApplication application) { Application = application; }
        public XafApplication Application { get; }
    }

    /// <summary>Controller that works with the view shown in its frame.</summary>
    public partial class ViewController : Controller
    {
        private View view;
        public ViewController() { }
        public ViewController(IContainer container) : base(container) { }

        public View View => view;
        public IObjectSpace ObjectSpace => view?.ObjectSpace;
        public Type TargetObjectType { get; set; }
        public ViewType TargetViewType { get; set; } = ViewType.Any;
        public Nesting TargetViewNesting { get; set; } = Nesting.Any;
        public string TargetViewId { get; set; }
        public string TargetObjectsCriteria { get; set; }

        public event EventHandler<ViewChangingEventArgs> ViewChanging;
        public event EventHandler ViewChanged;
        public event EventHandler ViewControlsCreated;

        public virtual void SetView(View view)
        {
            if (this.view == view) return;
            OnViewChanging(view);
            ViewChanging?.Invoke(this, new ViewChangingEventArgs(view));
            if (this.view != null)
            {
                this.view.ControlsCreated -= View_ControlsCreated;
                this.view.SelectionChanged -= View_SelectionChanged;
                this.view.CurrentObjectChanged -= View_SelectionChanged;
                if (this.view.ObjectSpace != null)
                {
                    this.view.ObjectSpace.ObjectChanged -= ObjectSpace_ObjectChanged;
                    this.view.ObjectSpace.Committed -= View_SelectionChanged;
                }
                DeactivateIfActive();
            }
            this.view = view;
            if (view != null)
            {
                view.ControlsCreated += View_ControlsCreated;
                view.SelectionChanged += View_SelectionChanged;
                view.CurrentObjectChanged += View_SelectionChanged;
                // Actions with target-object criteria follow the changes of the objects they look at.
                if (view.ObjectSpace != null)
                {
                    view.ObjectSpace.ObjectChanged += ObjectSpace_ObjectChanged;
                    view.ObjectSpace.Committed += View_SelectionChanged;
                }
            }
            UpdateActionsState();
            OnViewChanged();
            ViewChanged?.Invoke(this, EventArgs.Empty);
            UpdateActivation();
            if (view != null && view.IsControlCreated && IsActivated) RaiseViewControlsCreated();
        }

        private void View_SelectionChanged(object sender, EventArgs e) => UpdateActionsState();
        private void ObjectSpace_ObjectChanged(object sender, ObjectChangedEventArgs e) => UpdateActionsState();

        /// <summary>Enables actions by their SelectionDependencyType and deactivates them when the view does not fit their targets.</summary>
        protected void UpdateActionsState()
        {
            int count = view?.SelectedObjects?.Count ?? 0;
            foreach (var a in Actions)
            {
                switch (a.SelectionDependencyType)
                {
                    case SelectionDependencyType.RequireSingleObject: a.Enabled.SetItemValue("ByContext_RequireSingleObject", count == 1); break;
                    case SelectionDependencyType.RequireMultipleObjects: a.Enabled.SetItemValue("ByContext_RequireMultipleObjects", count >= 1); break;
                }
                a.Active.SetItemValue("ByViewTarget", view == null || a.FitsView(view));
                if (!string.IsNullOrEmpty(a.TargetObjectsCriteria))
                {
                    // Enabled while the selected objects fit the criteria (at least one, or all of them by the mode); an
                    // action independent of the selection stays enabled while nothing is selected.
                    var criteria = CriteriaOperator.Parse(a.TargetObjectsCriteria);
                    var selected = view?.SelectedObjects?.Cast<object>().ToList() ?? new List<object>();
                    bool Fits(object o) => view.ObjectSpace?.IsObjectFitForCriteria(o, criteria) ?? CriteriaOperator.Fit(criteria, o);
                    a.Enabled.SetItemValue("ByCriteria", selected.Count == 0 ? a.SelectionDependencyType == SelectionDependencyType.Independent
                        : (a.TargetObjectsCriteriaMode == TargetObjectsCriteriaMode.TrueForAll ? selected.All(Fits) : selected.Any(Fits)));
                }
            }
        }

        private void View_ControlsCreated(object sender, EventArgs e)
        {
            if (IsActivated) RaiseViewControlsCreated();
        }
        private void RaiseViewControlsCreated()
        {
            OnViewControlsCreated();
            ViewControlsCreated?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnViewChanging(View view) { }
        protected virtual void OnViewChanged() { }
        protected virtual void OnViewControlsCreated() { }
        /// <summary>Called after all controllers of the frame were updated for the new view.</summary>
        protected virtual void OnViewControllersActivated() { }
        internal void RaiseViewControllersActivated() { if (IsActivated) OnViewControllersActivated(); }

        /// <summary>True when the view fits the target type, view type, nesting and id.</summary>
        protected virtual bool FitsView(View view)
        {
            if (view == null) return false;
            if (TypeOfView != null && !TypeOfView.IsInstanceOfType(view)) return false;
            if (TargetViewId != null && TargetViewId.Length > 0)
            {
                var ids = TargetViewId.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
                if (!ids.Contains(view.Id)) return false;
            }
            switch (TargetViewType)
            {
                case ViewType.ListView: if (!(view is ListView)) return false; break;
                case ViewType.DetailView: if (!(view is DetailView)) return false; break;
            }
            if (TargetViewNesting == Nesting.Root && !view.IsRoot) return false;
            if (TargetViewNesting == Nesting.Nested && view.IsRoot) return false;
            if (TargetObjectType != null)
            {
                var objectType = view.ObjectTypeCore;
                if (objectType == null || !TargetObjectType.IsAssignableFrom(objectType)) return false;
            }
            return true;
        }
        protected override bool CanActivate() => base.CanActivate() && FitsView(view);
    }

    public partial class ViewController<TView> : ViewController where TView : View
    {
        public ViewController() { TypeOfView = typeof(TView); }
        public new TView View => base.View as TView;
        protected override bool FitsView(View view) => view is TView && base.FitsView(view);
    }

    public partial class ObjectViewController<TView, TObject> : ViewController<TView> where TView : ObjectView
    {
        public ObjectViewController() { TargetObjectType = typeof(TObject); }
        public TObject ViewCurrentObject => View?.CurrentObject is TObject o ? o : default;
    }

    /// <summary>Controller for object views (list and detail views) of any type.</summary>
    public partial class ObjectViewController : ViewController<ObjectView>
    {
        public ObjectViewController() { }
    }

    public partial class ViewChangingEventArgs : EventArgs
    {
        public ViewChangingEventArgs(View view) { View = view; }
        public View View { get; }
    }

    /// <summary>Controller that works with a window (main window or popup).</summary>
    public partial class WindowController : Controller
    {
        public WindowController() { }
        public WindowController(IContainer container) : base(container) { }

        public Window Window => Frame as Window;
        public WindowType TargetWindowType { get; set; } = WindowType.Any;

        public override void SetFrame(Frame frame)
        {
            // Raised when the controller is given a window (not for nested frames or when it is taken from its window).
            if (frame != Frame && frame is Window window) OnWindowChanging(window);
            base.SetFrame(frame);
        }
        protected virtual void OnWindowChanging(Window window) { }

        protected override bool CanActivate()
        {
            if (!base.CanActivate()) return false;
            switch (TargetWindowType)
            {
                case WindowType.Main: return Window != null && Window.IsMain;
                case WindowType.Child: return Window == null || !Window.IsMain;
                default: return true;
            }
        }
    }

    public enum WindowType { Any, Main, Child }
    public enum ViewType { Any, ListView, DetailView, DashboardView }
    public enum Nesting { Any, Root, Nested }

    /// <summary>Dialog buttons (Accept/Cancel) for popup windows.</summary>
    public partial class DialogController : WindowController
    {
        public DialogController()
        {
            AcceptAction = new SimpleAction(this, "DialogOK", "PopupActions") { Caption = "OK" };
            CancelAction = new SimpleAction(this, "DialogCancel", "PopupActions") { Caption = "Cancel" };
            CloseAction = new SimpleAction(this, "DialogClose", "PopupActions") { Caption = "Close" };
            AcceptAction.Execute += (s, e) => Accept(e);
            CancelAction.Execute += (s, e) => Cancel(e);
            CloseAction.Execute += (s, e) => Close(e);
        }

        public SimpleAction AcceptAction { get; }
        public SimpleAction CancelAction { get; }
        public SimpleAction CloseAction { get; }
        public bool SaveOnAccept { get; set; } = true;
        public bool CanCloseWindow { get; set; } = true;
        public bool CloseOnCurrentObjectProcessing { get; set; }

        public event EventHandler<DialogControllerAcceptingEventArgs> Accepting;
        public event EventHandler Cancelling;
        public event EventHandler ViewClosing;
        public event EventHandler WindowClosing;

        protected virtual void Accept(SimpleActionExecuteEventArgs args)
        {
            var e = new DialogControllerAcceptingEventArgs(args);
            Accepting?.Invoke(this, e);
            if (e.Cancel) return;
            if (SaveOnAccept && Window?.View is ObjectView ov && ov.ObjectSpace != null && ov.ObjectSpace.IsModified)
                ov.ObjectSpace.CommitChanges();
            CloseWindow();
        }
        protected virtual void Cancel(SimpleActionExecuteEventArgs args)
        {
            Cancelling?.Invoke(this, EventArgs.Empty);
            CloseWindow();
        }
        protected virtual void Close(SimpleActionExecuteEventArgs args) => CloseWindow();
        private void CloseWindow()
        {
            if (!CanCloseWindow) return;
            ViewClosing?.Invoke(this, EventArgs.Empty);
            OnWindowClosing();
            WindowClosing?.Invoke(this, EventArgs.Empty);
            Window?.Close();
        }
        protected virtual void OnWindowClosing() { }
    }


    /// <summary>Hosts a view together with its controllers.</summary>
    public partial class Frame : IDisposable
    {
        private View view;
        private IFrameTemplate template;

        public Frame(XafApplication application, TemplateContext context, params Controller[] controllers)
            : this(application, context, (ICollection<Controller>)controllers) { }
        public Frame(XafApplication application, TemplateContext context, ICollection<Controller> controllers)
        {
            Application = application;
            Context = context;
            if (controllers != null) RegisterControllers(controllers);
        }

        public XafApplication Application { get; }
        public TemplateContext Context { get; set; }
        public View View => view;
        public LightDictionary<Type, Controller> Controllers { get; } = new LightDictionary<Type, Controller>();
        public IFrameTemplate Template => template;
        public bool IsViewControllersActivation { get; private set; }
        public bool IsDisposed { get; private set; }

        public event EventHandler<ViewChangingEventArgs> ViewChanging;
        public event EventHandler<ViewChangedEventArgs> ViewChanged;
        public event EventHandler TemplateChanging;
        public event EventHandler TemplateChanged;
        public event EventHandler TemplateViewChanged;
        public event EventHandler Disposing;
        public event EventHandler Disposed;

        public void RegisterController(Controller controller)
        {
            if (controller == null) return;
            var type = controller.GetType();
            if (Controllers.ContainsKey(type)) return;
            Controllers.Add(type, controller);
            if (controller.Application == null) controller.Application = Application;
            controller.RaiseAfterConstruction();
            controller.SetFrame(this);
            if (controller is ViewController vc) vc.SetView(view);
            else controller.UpdateActivation();
        }
        public void RegisterControllers(IEnumerable<Controller> controllers)
        {
            foreach (var c in controllers) RegisterController(c);
        }

        public T GetController<T>() where T : Controller
        {
            foreach (var c in Controllers) if (c is T t) return t;
            return null;
        }
        public Controller GetController(Type controllerType)
        {
            foreach (var c in Controllers) if (controllerType.IsInstanceOfType(c)) return c;
            return null;
        }
        public IEnumerable<T> GetControllers<T>() where T : Controller => Controllers.OfType<T>().ToList();

        public virtual bool SetView(View view) => SetView(view, true, null);
        public virtual bool SetView(View view, Frame sourceFrame) => SetView(view, true, sourceFrame);
        // Detaching and setting the same view again (SetView(null, true) ... SetView(view)) keeps the view: not disposed here.
        public virtual bool SetView(View view, bool updateControllers) => SetView(view, updateControllers, null, false);
        public virtual bool SetView(View view, bool updateControllers, Frame sourceFrame) => SetView(view, updateControllers, sourceFrame, true);
        public virtual bool SetView(View view, bool updateControllers, Frame sourceFrame, bool disposeOldView)
        {
            if (this.view == view) return true;
            ViewChanging?.Invoke(this, new ViewChangingEventArgs(view));
            var oldView = this.view;
            this.view = view;
            if (updateControllers)
            {
                IsViewControllersActivation = true;
                foreach (var c in Controllers.ToList())
                {
                    if (c is ViewController vc) vc.SetView(view);
                    else c.UpdateActivation();
                }
                IsViewControllersActivation = false;
                foreach (var vc in Controllers.OfType<ViewController>().ToList()) vc.RaiseViewControllersActivated();
                OnViewControllersActivated();
            }
            if (oldView != null && disposeOldView && oldView != view) oldView.Dispose();
            // The template shows the frame's new view.
            template?.SetView(view);
            ViewChanged?.Invoke(this, new ViewChangedEventArgs(view, sourceFrame));
            return true;
        }
        protected virtual void OnViewControllersActivated() { }

        /// <summary>Saves the view's model settings.</summary>
        public virtual void SaveModel() => view?.SaveModel();

        public virtual void SetTemplate(IFrameTemplate template)
        {
            TemplateChanging?.Invoke(this, EventArgs.Empty);
            this.template = template;
            template?.SetView(view);
            TemplateChanged?.Invoke(this, EventArgs.Empty);
        }
        public virtual void CreateTemplate() => SetTemplate(Application?.CreateTemplate(Context));

        public void ClearTemplate() => SetTemplate(null);

        public virtual void Dispose()
        {
            if (IsDisposed) return;
            Disposing?.Invoke(this, EventArgs.Empty);
            foreach (var c in Controllers.ToList())
            {
                c.SetFrame(null);
                c.Dispose();
            }
            Controllers.Clear();
            view?.Dispose();
            view = null;
            IsDisposed = true;
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class ViewChangedEventArgs : EventArgs
    {
        public ViewChangedEventArgs(View view, Frame sourceFrame) { View = view; SourceFrame = sourceFrame; }
        public View View { get; }
        public Frame SourceFrame { get; }
    }

    /// <summary>A top-level frame (main window, popup or child window).</summary>
    public partial class Window : Frame
    {
        public Window(XafApplication application, TemplateContext context, ICollection<Controller> controllers, bool isMain, bool activateControllersImmediately)
            : base(application, context, null)
        {
            // Known before the controllers are registered: main-window controllers check it when they activate.
            IsMain = isMain;
            // The activateControllersImmediately argument is ignored in this stub. The controllers
            // are always registered during construction, and each one activates then if it fits.
            // In XAF, passing false defers their activation.
            if (controllers != null) RegisterControllers(controllers);
        }
        public Window(XafApplication application, TemplateContext context, ICollection<Controller> controllers, bool isMain)
            : this(application, context, controllers, isMain, true) { }

        public bool IsMain { get; }
        public bool IsClosed { get; private set; }

        public event EventHandler<CancelEventArgs> Closing;
        public event EventHandler Closed;

        public bool Close() => Close(false);
        public virtual bool Close(bool isForceRetry)
        {
            if (IsClosed) return true;
            var e = new CancelEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel) return false;
            if (View != null && !View.CanClose()) return false;
            // The view's model settings are saved when its window closes (ModelSaving can cancel that).
            SaveModel();
            // The main window's closing writes the user's model differences.
            if (IsMain) Application?.SaveModelChanges();
            IsClosed = true;
            // The view closes with its window (View.Closing/Closed while the controllers are still active).
            View?.Close(false);
            // The Win host closes the window's form on Closed.
            Closed?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }

    /// <summary>A frame nested in a view item (e.g. a list property editor).</summary>
    public partial class NestedFrame : Frame
    {
        public NestedFrame(XafApplication application, TemplateContext context, object viewItem, ICollection<Controller> controllers)
            : base(application, context, controllers)
        {
            ViewItem = viewItem as DevExpress.ExpressApp.Editors.ViewItem;
        }
        public DevExpress.ExpressApp.Editors.ViewItem ViewItem { get; }
    }

    public partial class ControllersManager
    {
        private readonly List<Type> controllerTypes = new List<Type>();
        public void RegisterControllerTypes(params Type[] types)
        {
            foreach (var t in types) if (!controllerTypes.Contains(t)) controllerTypes.Add(t);
        }
        public IEnumerable<Type> ControllerTypes => controllerTypes;
        public IList<Controller> CreateControllers(Type baseType)
        {
            // Dialog controllers are added by whoever shows the dialog, not to every frame; a controller type that has
            // registered descendants is replaced by them (e.g. the Win descendant of a system controller).
            var candidates = controllerTypes.Where(t => !t.IsAbstract && !t.ContainsGenericParameters).ToList();
            return controllerTypes.Where(t => baseType.IsAssignableFrom(t) && !typeof(DialogController).IsAssignableFrom(t)
                    && !candidates.Any(u => u != t && t.IsAssignableFrom(u)) && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (Controller)Activator.CreateInstance(t)).ToList();
        }
    }
}

namespace DevExpress.ExpressApp.SystemModule
{
    /// <summary>Arguments of DialogController.Accepting (the product names it DevExpress.ExpressApp.SystemModule.DialogControllerAcceptingEventArgs).</summary>
    public partial class DialogControllerAcceptingEventArgs : CancelEventArgs
    {
        public DialogControllerAcceptingEventArgs(SimpleActionExecuteEventArgs acceptActionArgs) { AcceptActionArgs = acceptActionArgs; }
        public SimpleActionExecuteEventArgs AcceptActionArgs { get; }
        public ShowViewParameters ShowViewParameters => AcceptActionArgs?.ShowViewParameters;
    }
}
