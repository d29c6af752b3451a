// Stand-in for the DevExpress XAF application host (DevExpress.ExpressApp: XafApplication, ModuleBase, ShowViewStrategyBase, messages, security access): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Updating;

namespace DevExpress.ExpressApp
{
    /// <summary>The application: loads modules, creates object spaces, views, frames and controllers.</summary>
    public partial class XafApplication : Component
    {
        private readonly List<IObjectSpaceProvider> objectSpaceProviders = new List<IObjectSpaceProvider>();
        private ShowViewStrategyBase showViewStrategy;
        private bool isSetUp;

        public XafApplication()
        {
            Modules = new ModuleList(this);
            ControllersManager = new ControllersManager();
            ModuleUpdater.StatusUpdating += ModuleUpdater_StatusUpdating;
        }
        private void ModuleUpdater_StatusUpdating(object sender, StatusUpdatingEventArgs e) => OnStatusUpdating(e);

        public string ApplicationName { get; set; }
        public string Title { get; set; }
        public string ConnectionString { get; set; }
        public CheckCompatibilityType CheckCompatibilityType { get; set; } = CheckCompatibilityType.DatabaseSchema;
        public DatabaseUpdateMode DatabaseUpdateMode { get; set; } = DatabaseUpdateMode.Never;
        public bool LinkNewObjectToParentImmediately { get; set; }
        public bool DelayedViewItemsInitialization { get; set; } = true;
        public bool OptimizedControllersCreation { get; set; }
        public ISplashScreen SplashScreen { get; set; }
        public IServiceProvider ServiceProvider { get; set; }
        public ModuleList Modules { get; }
        public ControllersManager ControllersManager { get; }
        public ITypesInfo TypesInfo { get; set; } = XafTypesInfo.Instance;
        public IModelApplication Model { get; set; }
        public ISecurityStrategyBase Security { get; set; }
        public Window MainWindow { get; protected set; }
        public bool IsLoggedOn { get; protected set; }
        public ShowViewStrategyBase ShowViewStrategy
        {
            get => showViewStrategy ?? (showViewStrategy = CreateShowViewStrategy());
            set => showViewStrategy = value;
        }
        protected virtual ShowViewStrategyBase CreateShowViewStrategy() => new ShowViewStrategyBase(this);

        public IList<IObjectSpaceProvider> ObjectSpaceProviders => objectSpaceProviders;
        public IObjectSpaceProvider ObjectSpaceProvider => objectSpaceProviders.FirstOrDefault();

        // --- events ---
        public event EventHandler SetupComplete;
        public event EventHandler<ObjectSpaceCreatedEventArgs> ObjectSpaceCreated;
        public event EventHandler<DetailViewCreatingEventArgs> DetailViewCreating;
        public event EventHandler<DetailViewCreatedEventArgs> DetailViewCreated;
        public event EventHandler<ListViewCreatingEventArgs> ListViewCreating;
        public event EventHandler<ListViewCreatedEventArgs> ListViewCreated;
        public event EventHandler<ViewCreatedEventArgs> ViewCreated;
        public event EventHandler<LogonEventArgs> LoggingOn;
        public event EventHandler<LogonEventArgs> LoggedOn;
        public event EventHandler<LoggingOffEventArgs> LoggingOff;
        public event EventHandler<EventArgs> LoggedOff;
        public event EventHandler<CreateCustomModelDifferenceStoreEventArgs> CreateCustomModelDifferenceStore;
        public event EventHandler<CreateCustomModelDifferenceStoreEventArgs> CreateCustomUserModelDifferenceStore;
        public event EventHandler<UserDifferencesLoadedEventArgs> UserDifferencesLoaded;
        public event EventHandler<CreateCustomLogonParameterStoreEventArgs> CreateCustomLogonParameterStore;
        public event EventHandler<DatabaseVersionMismatchEventArgs> DatabaseVersionMismatch;
        public event EventHandler<CustomizeLanguagesListEventArgs> CustomizeLanguagesList;
        public event EventHandler<StatusUpdatingEventArgs> StatusUpdating;
        public event EventHandler<CreateCustomObjectSpaceProviderEventArgs> CreateCustomObjectSpaceProvider;
        public event EventHandler ModelChanged;
        public event EventHandler Closing;
        public event EventHandler Closed;

        // --- setup ---
        /// <summary>Sets up modules (types info, controllers) once; raises SetupComplete.</summary>
        public void Setup()
        {
            if (isSetUp) return;
            // When no CreateCustomObjectSpaceProvider handler supplies a provider, this stub
            // leaves the list empty and CreateObjectSpace later throws, unlike XAF, which then
            // calls CreateDefaultObjectSpaceProvider to build one.
            if (objectSpaceProviders.Count == 0)
            {
                var e = new CreateCustomObjectSpaceProviderEventArgs(ConnectionString);
                CreateCustomObjectSpaceProvider?.Invoke(this, e);
                foreach (var p in e.ObjectSpaceProviders) objectSpaceProviders.Add(p);
                if (e.ObjectSpaceProvider != null && !objectSpaceProviders.Contains(e.ObjectSpaceProvider)) objectSpaceProviders.Add(e.ObjectSpaceProvider);
            }
            var manager = new ApplicationModulesManager(this, Modules);
            manager.Load(TypesInfo);
            foreach (var m in Modules.ToList()) m.Setup(manager);
            foreach (var m in Modules.ToList()) m.CustomizeTypesInfo(TypesInfo);
            foreach (var m in Modules.ToList()) ControllersManager.RegisterControllerTypes(m.GetControllerTypes().ToArray());
            // The model is built from the modules' types and extenders (ExpressApp.Application.Runtime.cs).
            SetupModel();
            isSetUp = true;
            SetupComplete?.Invoke(this, EventArgs.Empty);
        }
        public void Setup(string applicationName, IObjectSpaceProvider objectSpaceProvider, ModuleList modules, ISecurityStrategyBase security)
        {
            ApplicationName = applicationName;
            if (objectSpaceProvider != null) objectSpaceProviders.Add(objectSpaceProvider);
            if (modules != null) foreach (var m in modules) Modules.Add(m);
            Security = security;
            Setup();
        }

        /// <summary>Checks the database version and creates the main window.</summary>
        public virtual void Start()
        {
            Setup();
            CheckCompatibility();
            // Without a UI the current logon parameters are used; the Win host overrides Start with its logon window.
            Logon();
            MainWindow = CreateWindow(TemplateContext.ApplicationWindow, null, true);
        }
        protected virtual void CheckCompatibility()
        {
            var provider = ObjectSpaceProvider;
            if (provider == null) return;
            CheckCompatibilityCore();
        }
        protected void RaiseDatabaseVersionMismatch(DatabaseVersionMismatchEventArgs e)
        {
            DatabaseVersionMismatch?.Invoke(this, e);
            if (!e.Handled && e.CompatibilityError?.Exception != null) throw e.CompatibilityError.Exception;
        }
        public virtual void Logoff()
        {
            var e = new LoggingOffEventArgs(null, false);
            LoggingOff?.Invoke(this, e);
            if (e.Cancel) return;
            IsLoggedOn = false;
            MainWindow?.Close();
            MainWindow = null;
            LogoffSecurity();
            LoggedOff?.Invoke(this, EventArgs.Empty);
        }
        public virtual void Exit()
        {
            Closing?.Invoke(this, EventArgs.Empty);
            MainWindow?.Close();
            Closed?.Invoke(this, EventArgs.Empty);
            Dispose();
        }

        protected virtual List<Controller> CreateLogonWindowControllers() => new List<Controller>();

        public void UpdateStatus(string context, string title, string message, params object[] additionalParams)
            => OnStatusUpdating(new StatusUpdatingEventArgs(context, title, message, additionalParams));
        protected virtual void OnStatusUpdating(StatusUpdatingEventArgs e) => StatusUpdating?.Invoke(this, e);

        protected void RaiseUserDifferencesLoaded() => UserDifferencesLoaded?.Invoke(this, new UserDifferencesLoadedEventArgs(Model));
        protected void RaiseModelChanged() => ModelChanged?.Invoke(this, EventArgs.Empty);
        protected virtual void OnCreateCustomModelDifferenceStore(CreateCustomModelDifferenceStoreEventArgs args) => CreateCustomModelDifferenceStore?.Invoke(this, args);
        protected virtual void OnCreateCustomUserModelDifferenceStore(CreateCustomModelDifferenceStoreEventArgs args) => CreateCustomUserModelDifferenceStore?.Invoke(this, args);
        protected virtual void OnCreateCustomLogonParameterStore(CreateCustomLogonParameterStoreEventArgs args) => CreateCustomLogonParameterStore?.Invoke(this, args);
        protected virtual void OnCustomizeLanguagesList(CustomizeLanguagesListEventArgs args) => CustomizeLanguagesList?.Invoke(this, args);

        /// <summary>Writes the user's model differences to the user store (Additions.modeldiff.cs).</summary>
        public virtual void SaveModelChanges() => SaveUserModelDifferences();

        // --- object spaces ---
        public IObjectSpace CreateObjectSpace() => CreateObjectSpace(null);
        public IObjectSpace CreateObjectSpace(Type objectType)
        {
            var provider = FindObjectSpaceProvider(objectType);
            if (provider == null) throw new InvalidOperationException("No object space provider is registered.");
            var os = provider.CreateObjectSpace();
            OnObjectSpaceCreated(os);
            return os;
        }
        public IObjectSpace CreateNonsecuredObjectSpace(Type objectType)
        {
            var provider = FindObjectSpaceProvider(objectType);
            var os = (provider as INonsecuredObjectSpaceProvider)?.CreateNonsecuredObjectSpace() ?? provider?.CreateObjectSpace();
            if (os != null) OnObjectSpaceCreated(os);
            return os;
        }
        public IObjectSpaceProvider FindObjectSpaceProvider(Type objectType)
        {
            if (objectType == null) return ObjectSpaceProvider;
            return objectSpaceProviders.FirstOrDefault(p => p.IsCompatibleWith(objectType)) ?? ObjectSpaceProvider;
        }
        protected virtual void OnObjectSpaceCreated(IObjectSpace objectSpace)
        {
            if (objectSpace.ServiceProvider == null) objectSpace.ServiceProvider = ServiceProvider;
            ObjectSpaceCreated?.Invoke(this, new ObjectSpaceCreatedEventArgs(objectSpace));
        }

        // --- view ids ---
        public IModelView FindModelView(string viewId)
        {
            if (string.IsNullOrEmpty(viewId) || Model?.Views == null) return null;
            return Model.Views.FirstOrDefault(v => v.Id == viewId);
        }
        public static string GetDefaultListViewId(Type type) => type?.Name + "_ListView";
        public static string GetDefaultDetailViewId(Type type) => type?.Name + "_DetailView";
        public static string GetDefaultLookupListViewId(Type type) => type?.Name + "_LookupListView";
        public string GetListViewId(Type type) => FindListViewId(type) ?? GetDefaultListViewId(type);
        public string GetDetailViewId(Type type) => FindDetailViewId(type) ?? GetDefaultDetailViewId(type);
        public string GetLookupListViewId(Type type) => FindLookupListViewId(type) ?? GetDefaultLookupListViewId(type);
        public string FindListViewId(Type type) => FindViewId(type, GetDefaultListViewId);
        public string FindDetailViewId(Type type) => FindViewId(type, GetDefaultDetailViewId);
        public string FindLookupListViewId(Type type) => FindViewId(type, GetDefaultLookupListViewId);
        public string FindDetailViewId(object obj, View sourceView) => obj == null ? null : FindDetailViewId(obj.GetType());
        private string FindViewId(Type type, Func<Type, string> defaultId)
        {
            // Walks up the base types until a view of that id is in the model; without a model the default id is used.
            if (type == null) return null;
            if (Model?.Views == null) return defaultId(type);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var id = defaultId(t);
                if (FindModelView(id) != null) return id;
            }
            return null;
        }

        // --- views ---
        public CollectionSourceBase CreateCollectionSource(IObjectSpace objectSpace, Type objectType, string listViewId)
            => CreateCollectionSource(objectSpace, objectType, listViewId, CollectionSourceDataAccessMode.Client, CollectionSourceMode.Normal);
        public CollectionSourceBase CreateCollectionSource(IObjectSpace objectSpace, Type objectType, string listViewId, CollectionSourceMode mode)
            => CreateCollectionSource(objectSpace, objectType, listViewId, CollectionSourceDataAccessMode.Client, mode);
        public CollectionSourceBase CreateCollectionSource(IObjectSpace objectSpace, Type objectType, string listViewId, bool isServerMode, CollectionSourceMode mode)
            => CreateCollectionSource(objectSpace, objectType, listViewId, isServerMode ? CollectionSourceDataAccessMode.Server : CollectionSourceDataAccessMode.Client, mode);
        public virtual CollectionSourceBase CreateCollectionSource(IObjectSpace objectSpace, Type objectType, string listViewId, CollectionSourceDataAccessMode dataAccessMode, CollectionSourceMode mode)
            => new CollectionSource(objectSpace, objectType, dataAccessMode, mode);
        public PropertyCollectionSource CreatePropertyCollectionSource(IObjectSpace objectSpace, Type masterObjectType, object masterObject, IMemberInfo memberInfo, string listViewId)
            => new PropertyCollectionSource(objectSpace, masterObjectType, masterObject, memberInfo);

        public ListView CreateListView(IObjectSpace objectSpace, Type objectType, bool isRoot)
        {
            var id = GetListViewId(objectType);
            return CreateListView(id, CreateCollectionSource(objectSpace, objectType, id), isRoot);
        }
        public ListView CreateListView(string listViewId, CollectionSourceBase collectionSource, bool isRoot)
            => CreateListView(FindModelView(listViewId) as IModelListView, collectionSource, isRoot, listViewId);
        public ListView CreateListView(IModelListView modelListView, CollectionSourceBase collectionSource, bool isRoot)
            => CreateListView(modelListView, collectionSource, isRoot, modelListView?.Id);
        private ListView CreateListView(IModelListView model, CollectionSourceBase collectionSource, bool isRoot, string id)
        {
            var creating = new ListViewCreatingEventArgs(id, collectionSource, isRoot);
            ListViewCreating?.Invoke(this, creating);
            var view = creating.View ?? new ListView(model, collectionSource, this, isRoot);
            if (view.Id == null) view.Id = id;
            if (view.Editor == null) view.Editor = CreateListEditor(model, collectionSource);
            ListViewCreated?.Invoke(this, new ListViewCreatedEventArgs(view));
            ViewCreated?.Invoke(this, new ViewCreatedEventArgs(view));
            return view;
        }

        public DetailView CreateDetailView(IObjectSpace objectSpace, object obj) => CreateDetailView(objectSpace, obj, true);
        public DetailView CreateDetailView(IObjectSpace objectSpace, object obj, bool isRoot)
            => CreateDetailView(objectSpace, obj == null ? null : GetDetailViewId(obj.GetType()), isRoot, obj);
        public DetailView CreateDetailView(IObjectSpace objectSpace, object obj, View sourceView)
            => CreateDetailView(objectSpace, obj, sourceView?.IsRoot ?? true);
        public DetailView CreateDetailView(IObjectSpace objectSpace, string detailViewId, bool isRoot)
            => CreateDetailView(objectSpace, detailViewId, isRoot, null);
        public DetailView CreateDetailView(IObjectSpace objectSpace, string detailViewId, bool isRoot, object obj)
        {
            var creating = new DetailViewCreatingEventArgs(detailViewId, objectSpace, obj, isRoot);
            DetailViewCreating?.Invoke(this, creating);
            var model = FindModelView(creating.ViewID) as IModelDetailView;
            // A view the model lacks (its differences are not loaded here) shows, without an object, the class its id
            // starts with ("Appointment_Timer_DetailView": Appointment), as its model's ModelClass would.
            if (model == null && obj == null && creating.View == null)
                model = XafTypesInfo.Instance?.PersistentTypes.FirstOrDefault(t => t.Type != null && creating.ViewID?.StartsWith(t.Type.Name + "_") == true) is ITypeInfo t
                    ? FindModelView(GetDefaultDetailViewId(t.Type)) as IModelDetailView : null;
            var view = creating.View ?? new DetailView(model, objectSpace, obj, this, isRoot);
            if (view.Id == null || model != null && model.Id != creating.ViewID) view.Id = creating.ViewID;
            DetailViewCreated?.Invoke(this, new DetailViewCreatedEventArgs(view));
            ViewCreated?.Invoke(this, new ViewCreatedEventArgs(view));
            return view;
        }
        public DetailView CreateDetailView(IObjectSpace objectSpace, IModelDetailView modelDetailView, bool isRoot, object obj)
        {
            var view = new DetailView(modelDetailView, objectSpace, obj, this, isRoot);
            DetailViewCreated?.Invoke(this, new DetailViewCreatedEventArgs(view));
            ViewCreated?.Invoke(this, new ViewCreatedEventArgs(view));
            return view;
        }
        /// <summary>Creates the view for a model view id (list, detail or dashboard).</summary>
        public View CreateView(IModelView viewModel)
        {
            switch (viewModel)
            {
                case IModelListView lv:
                    var type = lv.ModelClass?.TypeInfo?.Type;
                    var os = CreateObjectSpace(type);
                    return CreateListView(lv, CreateCollectionSource(os, type, lv.Id), true);
                case IModelDetailView dv:
                    return CreateDetailView(CreateObjectSpace(dv.ModelClass?.TypeInfo?.Type), dv, true, null);
            }
            return null;
        }

        // --- frames and controllers ---
        public T CreateController<T>() where T : Controller, new()
        {
            var c = new T();
            c.Application = this;
            return c;
        }
        public Controller CreateController(Type controllerType)
        {
            var c = (Controller)Activator.CreateInstance(controllerType);
            c.Application = this;
            return c;
        }
        public virtual List<Controller> CreateControllers(Type baseType, bool createAllControllers, IEnumerable<Controller> additionalControllers)
        {
            var list = createAllControllers ? ControllersManager.CreateControllers(baseType).ToList() : new List<Controller>();
            foreach (var c in list) c.Application = this;
            if (additionalControllers != null)
                foreach (var c in additionalControllers)
                {
                    if (c == null) continue;
                    list.RemoveAll(x => x.GetType() == c.GetType());
                    list.Add(c);
                }
            return list;
        }
        public Frame CreateFrame(TemplateContext context)
            => new Frame(this, context, CreateControllers(typeof(Controller), true, null));
        public NestedFrame CreateNestedFrame(object viewItem, TemplateContext context)
            => new NestedFrame(this, context, viewItem, CreateControllers(typeof(Controller), true, null));
        public Window CreateWindow(TemplateContext context, ICollection<Controller> controllers, bool isMain)
            => CreateWindow(context, controllers, true, isMain);
        public virtual Window CreateWindow(TemplateContext context, ICollection<Controller> controllers, bool createAllControllers, bool isMain)
            => new Window(this, context, CreateControllers(typeof(Controller), createAllControllers, controllers), isMain, true);
        public Window CreatePopupWindow(TemplateContext context, string id, bool createAllControllers, params Controller[] controllers)
            => new Window(this, context, CreateControllers(typeof(Controller), createAllControllers, controllers), false, true);
        /// <summary>The template of a frame (Frame.CreateTemplate): none without a UI host (WinApplication makes nested frames' templates).</summary>
        public virtual IFrameTemplate CreateTemplate(TemplateContext context) => null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ModuleUpdater.StatusUpdating -= ModuleUpdater_StatusUpdating;
                // The main window's controllers end with the application (their watchers and timers stop).
                foreach (var c in MainWindow?.Controllers.ToList() ?? new List<Controller>()) c.Active["Application disposed"] = false;
                foreach (var p in objectSpaceProviders) p.Dispose();
                foreach (var m in Modules.ToList()) m.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public enum CheckCompatibilityType { DatabaseSchema, ModuleInfo }
    public enum DatabaseUpdateMode { Never, UpdateDatabaseAlways, UpdateOldDatabase }

    /// <summary>Splash screen shown while the application starts.</summary>
    public partial interface ISplashScreen
    {
        void Start();
        void Stop();
        void SetDisplayText(string displayText);
    }

    /// <summary>The logged-on user as the security system sees it.</summary>
    public partial interface ISecurityStrategyBase
    {
        object User { get; }
        object UserId { get; }
        string UserName { get; }
        Type UserType { get; }
        bool IsAuthenticated { get; }
        void Logoff();
    }

    /// <summary>Static access to the current security strategy.</summary>
    public static partial class SecuritySystem
    {
        public static ISecurityStrategyBase Instance { get; private set; }
        public static void SetInstance(ISecurityStrategyBase instance) => Instance = instance;
        public static object CurrentUser => Instance?.User;
        public static object CurrentUserId => Instance?.UserId;
        public static string CurrentUserName => Instance?.UserName ?? string.Empty;
        public static Type UserType => Instance?.UserType;
        /// <summary>Asks the strategy (any IsGranted(request) method it has); without a strategy everything is granted.</summary>
        public static bool IsGranted(object permissionRequest)
        {
            if (Instance == null) return true;
            var m = Instance.GetType().GetMethods().FirstOrDefault(x => x.Name == "IsGranted" && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.IsInstanceOfType(permissionRequest));
            return m == null || (bool)m.Invoke(Instance, new[] { permissionRequest });
        }
    }

    // --- modules ---

    /// <summary>A module: declares types, controllers, required modules and database updaters.</summary>
    public partial class ModuleBase : Component
    {
        public ModuleBase() { }

        public XafApplication Application { get; private set; }
        public ApplicationModulesManager ModuleManager { get; private set; }
        public string Name => GetType().Name;
        public string Description { get; set; }
        public Version Version => GetType().Assembly.GetName().Version;
        public List<Type> RequiredModuleTypes { get; } = new List<Type>();
        public List<Type> AdditionalExportedTypes { get; } = new List<Type>();
        public List<Type> AdditionalControllerTypes { get; } = new List<Type>();

        public virtual void Setup(XafApplication application) { Application = application; }
        public virtual void Setup(ApplicationModulesManager moduleManager)
        {
            ModuleManager = moduleManager;
            if (moduleManager?.Application != null && Application == null) Setup(moduleManager.Application);
        }
        public virtual void CustomizeTypesInfo(ITypesInfo typesInfo) { }
        public virtual void ExtendModelInterfaces(ModelInterfaceExtenders extenders) { }
        public virtual IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB) => ModuleUpdater.EmptyModuleUpdaters;

        protected virtual IEnumerable<Type> GetRegularTypes() => GetType().Assembly.GetTypes().Where(t => (!t.IsAbstract || t.IsSealed) && IsOwnType(t));
        /// <summary>The business classes of the module's own assembly (public persistent or domain component classes);
        /// the DevExpress stand-in modules declare theirs through AdditionalExportedTypes.</summary>
        protected virtual IEnumerable<Type> GetDeclaredExportedTypes() => ExportedTypesHelper.GetBusinessClasses(GetType().Assembly).Where(IsOwnType);
        protected virtual IEnumerable<Type> GetDeclaredControllerTypes()
            => GetRegularTypes().Where(t => typeof(Controller).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters && t.IsPublic);

        public IEnumerable<Type> GetExportedTypes() => GetDeclaredExportedTypes().Concat(AdditionalExportedTypes).Distinct();
        public IEnumerable<Type> GetControllerTypes() => GetDeclaredControllerTypes().Concat(AdditionalControllerTypes).Distinct();
    }

    /// <summary>The application's modules.</summary>
    public partial class ModuleList : List<ModuleBase>
    {
        public ModuleList() { }
        public ModuleList(XafApplication application) { Application = application; }
        public XafApplication Application { get; }
        public T FindModule<T>() where T : ModuleBase => this.OfType<T>().FirstOrDefault();
        public ModuleBase FindModule(Type moduleType) => this.FirstOrDefault(moduleType.IsInstanceOfType);
        public ModuleBase FindModule(string name) => this.FirstOrDefault(m => m.Name == name);
        public void Add<T>() where T : ModuleBase, new() { if (FindModule<T>() == null) Add(new T()); }
    }

    /// <summary>Loads the modules with their required modules and exported types.</summary>
    public partial class ApplicationModulesManager
    {
        public ApplicationModulesManager(XafApplication application, ModuleList modules)
        {
            Application = application;
            Modules = modules ?? new ModuleList(application);
        }
        public ApplicationModulesManager() : this(null, null) { }
        public XafApplication Application { get; }
        public ModuleList Modules { get; }
        public ControllersManager ControllersManager => Application?.ControllersManager;

        public void AddModule(Type moduleType) { if (Modules.FindModule(moduleType) == null) Modules.Add((ModuleBase)Activator.CreateInstance(moduleType)); }
        public void AddModule(ModuleBase module) { if (Modules.FindModule(module.GetType()) == null) Modules.Add(module); }

        /// <summary>Adds required modules (depth first, required ones before their users) and registers exported types.</summary>
        public void Load(ITypesInfo typesInfo)
        {
            var ordered = new List<ModuleBase>();
            foreach (var m in Modules.ToList()) AddWithRequired(m, ordered);
            Modules.Clear();
            Modules.AddRange(ordered);
            foreach (var m in Modules)
                foreach (var t in m.GetExportedTypes())
                    XafTypesInfo.RegisterEntity(t);
        }
        private void AddWithRequired(ModuleBase module, List<ModuleBase> ordered)
        {
            if (ordered.Any(m => m.GetType() == module.GetType())) return;
            foreach (var req in module.RequiredModuleTypes)
            {
                var existing = Modules.FindModule(req) ?? ordered.FirstOrDefault(req.IsInstanceOfType);
                AddWithRequired(existing ?? (ModuleBase)Activator.CreateInstance(req), ordered);
            }
            ordered.Add(module);
        }
    }

    // --- showing views and messages ---

    public enum TargetWindow { Default, Current, NewWindow, NewModalWindow }
    public enum NewWindowTarget { Default, Separate, MdiChild }

    /// <summary>What to show after an action: the created view, where, and with which extra controllers.</summary>
    public partial class ShowViewParameters
    {
        public ShowViewParameters() { }
        public ShowViewParameters(View createdView) { CreatedView = createdView; }
        public View CreatedView { get; set; }
        public TargetWindow TargetWindow { get; set; } = TargetWindow.Default;
        public NewWindowTarget NewWindowTarget { get; set; } = NewWindowTarget.Default;
        public TemplateContext Context { get; set; }
        public List<Controller> Controllers { get; } = new List<Controller>();
        public bool CreateAllControllers { get; set; } = true;
        public void Assign(ShowViewParameters source)
        {
            CreatedView = source.CreatedView;
            TargetWindow = source.TargetWindow;
            NewWindowTarget = source.NewWindowTarget;
            Context = source.Context;
            CreateAllControllers = source.CreateAllControllers;
            Controllers.Clear();
            Controllers.AddRange(source.Controllers);
        }
    }

    /// <summary>Where a view is shown from (frame and action).</summary>
    public partial class ShowViewSource
    {
        public ShowViewSource(Frame sourceFrame, ActionBase sourceAction)
        {
            SourceFrame = sourceFrame;
            SourceAction = sourceAction;
        }
        public Frame SourceFrame { get; }
        public ActionBase SourceAction { get; }
    }

    public enum InformationType { Success, Info, Warning, Error }
    public enum InformationPosition { Top, Bottom, Left, Right }
    public enum WinMessageType { Alert, Toast, Flyout }

    public partial class WinMessageOptions
    {
        public string Caption { get; set; }
        public WinMessageType Type { get; set; } = WinMessageType.Alert;
        public string ImageName { get; set; }
    }
    public partial class WebMessageOptions
    {
        public InformationPosition Position { get; set; } = InformationPosition.Top;
        public bool CanCloseOnClick { get; set; } = true;
    }

    /// <summary>Options of a notification message.</summary>
    public partial class MessageOptions
    {
        public string Message { get; set; }
        public InformationType Type { get; set; } = InformationType.Info;
        public int Duration { get; set; } = 3000;
        public Action OkDelegate { get; set; }
        public Action CancelDelegate { get; set; }
        public WinMessageOptions Win { get; } = new WinMessageOptions();
        public WebMessageOptions Web { get; } = new WebMessageOptions();
    }

    /// <summary>Shows views in windows and shows messages; the real window handling is done by the Win host.</summary>
    public partial class ShowViewStrategyBase
    {
        private readonly List<Window> windows = new List<Window>();

        public ShowViewStrategyBase(XafApplication application) { Application = application; }
        public XafApplication Application { get; }

        public event EventHandler<ShowMessageEventArgs> CustomShowMessage;
        public event EventHandler<ShowViewEventArgs> ViewShowing;
        public event EventHandler<ShowViewEventArgs> ViewShown;

        /// <summary>Shows the created view: in the current frame, or in a new window with the requested controllers.</summary>
        public virtual void ShowView(ShowViewParameters parameters, ShowViewSource showViewSource)
        {
            if (parameters?.CreatedView == null) return;
            ViewShowing?.Invoke(this, new ShowViewEventArgs(parameters, showViewSource));
            var sourceFrame = showViewSource?.SourceFrame;
            if (parameters.TargetWindow == TargetWindow.Current && sourceFrame != null)
            {
                foreach (var c in parameters.Controllers) sourceFrame.RegisterController(c);
                sourceFrame.SetView(parameters.CreatedView, true, sourceFrame);
            }
            else
            {
                bool isModal = parameters.TargetWindow == TargetWindow.NewModalWindow;
                var window = Application.CreateWindow(parameters.Context, parameters.Controllers, parameters.CreateAllControllers, false);
                window.SetView(parameters.CreatedView, true, sourceFrame);
                windows.Add(window);
                window.Closed += (s, e) => windows.Remove(window);
                // ShowViewInWindow has an empty body in this stub, so unless a subclass overrides
                // it the window is created and kept in Windows but never displayed, whereas XAF's
                // platform strategies open it on screen.
                ShowViewInWindow(window, isModal);
            }
            ViewShown?.Invoke(this, new ShowViewEventArgs(parameters, showViewSource));
        }
        // The Win host overrides this and shows the window's form (modal or not).
        protected virtual void ShowViewInWindow(Window window, bool isModal) { }

        public void ShowViewFromCommonView(View view) => ShowViewFromCommonView(view, null);
        public virtual void ShowViewFromCommonView(View view, ActionBase sourceAction)
        {
            var p = new ShowViewParameters(view) { TargetWindow = TargetWindow.NewWindow };
            ShowView(p, new ShowViewSource(Application?.MainWindow, sourceAction));
        }

        /// <summary>Shows a view in a popup with OK/Cancel; the delegates run on accept/cancel.</summary>
        public virtual void ShowViewInPopupWindow(View view, Action okDelegate = null, Action cancelDelegate = null, string okButtonCaption = null, string cancelButtonCaption = null, Frame sourceFrame = null)
        {
            var dc = Application.CreateController<DialogController>();
            if (okButtonCaption != null) dc.AcceptAction.Caption = okButtonCaption;
            if (cancelButtonCaption != null) dc.CancelAction.Caption = cancelButtonCaption;
            if (okDelegate != null) dc.Accepting += (s, e) => okDelegate();
            if (cancelDelegate != null) dc.Cancelling += (s, e) => cancelDelegate();
            var p = new ShowViewParameters(view) { TargetWindow = TargetWindow.NewModalWindow, Context = TemplateContext.PopupWindow };
            p.Controllers.Add(dc);
            ShowView(p, new ShowViewSource(sourceFrame, null));
        }

        public void ShowMessage(string message, InformationType type = InformationType.Success, int displayInterval = 5000, InformationPosition position = InformationPosition.Top)
            => ShowMessage(new MessageOptions { Message = message, Type = type, Duration = displayInterval, Web = { Position = position } });
        public virtual void ShowMessage(MessageOptions options)
        {
            var e = new ShowMessageEventArgs(options);
            CustomShowMessage?.Invoke(this, e);
            if (e.Handled) return;
            // In this stub, ShowMessageCore only writes a line to System.Diagnostics.Trace unless
            // a subclass overrides it, whereas XAF displays the notification to the user.
            ShowMessageCore(options);
        }
        // The Win host overrides this (status line of the main form, a message box for errors).
        protected virtual void ShowMessageCore(MessageOptions options) => System.Diagnostics.Trace.WriteLine($"[{options.Type}] {options.Win.Caption}: {options.Message}");

        public IList<Window> Windows => windows;
    }

    public partial class ShowMessageEventArgs : HandledEventArgs
    {
        public ShowMessageEventArgs(MessageOptions options) { MessageOptions = options; }
        public MessageOptions MessageOptions { get; }
    }
    public partial class ShowViewEventArgs : EventArgs
    {
        public ShowViewEventArgs(ShowViewParameters parameters, ShowViewSource source) { ShowViewParameters = parameters; ShowViewSource = source; }
        public ShowViewParameters ShowViewParameters { get; }
        public ShowViewSource ShowViewSource { get; }
    }

    // --- list view options attribute ---
    public enum MasterDetailMode { ListViewOnly, ListViewAndDetailView }
    public enum NewItemRowPosition { None, Top, Bottom }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public partial class DefaultListViewOptionsAttribute : Attribute
    {
        public DefaultListViewOptionsAttribute() { }
        public DefaultListViewOptionsAttribute(bool allowEdit) { AllowEdit = allowEdit; }
        public DefaultListViewOptionsAttribute(MasterDetailMode masterDetailMode) { MasterDetailMode = masterDetailMode; }
        public DefaultListViewOptionsAttribute(bool allowLink, NewItemRowPosition newItemRowPosition) { AllowEdit = allowLink; NewItemRowPosition = newItemRowPosition; }
        public DefaultListViewOptionsAttribute(MasterDetailMode masterDetailMode, bool allowEdit) { MasterDetailMode = masterDetailMode; AllowEdit = allowEdit; }
        public DefaultListViewOptionsAttribute(MasterDetailMode masterDetailMode, bool allowEdit, NewItemRowPosition newItemRowPosition)
        {
            MasterDetailMode = masterDetailMode; AllowEdit = allowEdit; NewItemRowPosition = newItemRowPosition;
        }
        public MasterDetailMode MasterDetailMode { get; set; } = MasterDetailMode.ListViewOnly;
        public bool AllowEdit { get; set; }
        public NewItemRowPosition NewItemRowPosition { get; set; } = NewItemRowPosition.None;
    }

    // --- event args ---
    public partial class DetailViewCreatingEventArgs : EventArgs
    {
        public DetailViewCreatingEventArgs(string viewId, IObjectSpace objectSpace, object obj, bool isRoot)
        {
            ViewID = viewId; ObjectSpace = objectSpace; Obj = obj; IsRoot = isRoot;
        }
        public string ViewID { get; set; }
        public IObjectSpace ObjectSpace { get; }
        public object Obj { get; }
        public bool IsRoot { get; }
        public DetailView View { get; set; }
    }
    public partial class DetailViewCreatedEventArgs : EventArgs
    {
        public DetailViewCreatedEventArgs(DetailView view) { View = view; }
        public DetailView View { get; }
    }
    public partial class ListViewCreatingEventArgs : EventArgs
    {
        public ListViewCreatingEventArgs(string viewId, CollectionSourceBase collectionSource, bool isRoot)
        {
            ViewID = viewId; CollectionSource = collectionSource; IsRoot = isRoot;
        }
        public string ViewID { get; set; }
        public CollectionSourceBase CollectionSource { get; }
        public bool IsRoot { get; }
        public ListView View { get; set; }
    }
    public partial class ListViewCreatedEventArgs : EventArgs
    {
        public ListViewCreatedEventArgs(ListView view) { ListView = view; }
        public ListView ListView { get; }
    }
    public partial class ViewCreatedEventArgs : EventArgs
    {
        public ViewCreatedEventArgs(View view) { View = view; }
        public View View { get; }
    }
    public partial class LogonEventArgs : EventArgs
    {
        public LogonEventArgs(object logonParameters) { LogonParameters = logonParameters; }
        public object LogonParameters { get; }
    }
    public partial class LoggingOffEventArgs : CancelEventArgs
    {
        public LoggingOffEventArgs(object logonParameters, bool canCancel) { LogonParameters = logonParameters; CanCancel = canCancel; }
        public object LogonParameters { get; }
        public bool CanCancel { get; }
    }
    public partial class UserDifferencesLoadedEventArgs : EventArgs
    {
        public UserDifferencesLoadedEventArgs(IModelApplication model) { Model = model; }
        public IModelApplication Model { get; }
    }
    public partial class CreateCustomModelDifferenceStoreEventArgs : HandledEventArgs
    {
        public ModelStoreBase Store { get; set; }
    }
    public partial class CreateCustomLogonParameterStoreEventArgs : HandledEventArgs
    {
        public object Storage { get; set; }
    }
    public partial class CustomizeLanguagesListEventArgs : EventArgs
    {
        public CustomizeLanguagesListEventArgs(IList<string> languages) { Languages = languages; }
        public IList<string> Languages { get; }
    }
    public partial class CompatibilityError
    {
        public CompatibilityError(string message, Exception exception) { Message = message; Exception = exception; }
        public string Message { get; }
        public Exception Exception { get; }
    }
    public partial class DatabaseVersionMismatchEventArgs : HandledEventArgs
    {
        public DatabaseVersionMismatchEventArgs(DatabaseUpdater updater, CompatibilityError compatibilityError)
        {
            Updater = updater; CompatibilityError = compatibilityError;
        }
        public DatabaseUpdater Updater { get; }
        public CompatibilityError CompatibilityError { get; }
    }
    public partial class StatusUpdatingEventArgs : EventArgs
    {
        public StatusUpdatingEventArgs(string context, string title, string message, params object[] additionalParams)
        {
            Context = context; Title = title; Message = message; AdditionalParams = additionalParams ?? new object[0];
        }
        public string Context { get; }
        public string Title { get; }
        public string Message { get; }
        public object[] AdditionalParams { get; }
    }
    public partial class CreateCustomObjectSpaceProviderEventArgs : EventArgs
    {
        public CreateCustomObjectSpaceProviderEventArgs(string connectionString) { ConnectionString = connectionString; }
        public string ConnectionString { get; }
        public IObjectSpaceProvider ObjectSpaceProvider { get; set; }
        public IList<IObjectSpaceProvider> ObjectSpaceProviders { get; } = new List<IObjectSpaceProvider>();
    }

    /// <summary>Storage of model differences.</summary>
    public abstract partial class ModelStoreBase
    {
        public abstract string Name { get; }
        public virtual bool ReadOnly => false;
    }

    /// <summary>Keeps model differences in the database (ModelDifference objects).</summary>
    public partial class ModelDifferenceDbStore : ModelStoreBase
    {
        public ModelDifferenceDbStore(XafApplication application, Type modelDifferenceType, bool isSharedModelStore, string contextId)
        {
            Application = application; ModelDifferenceType = modelDifferenceType; IsSharedModelStore = isSharedModelStore; ContextId = contextId;
        }
        public XafApplication Application { get; }
        public Type ModelDifferenceType { get; }
        public bool IsSharedModelStore { get; }
        public string ContextId { get; }
        public override string Name => GetType().Name;
        // Left out by the stand-in: read/write the ModelDifference objects through an object space.
    }
}
