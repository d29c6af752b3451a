// Stand-in for DevExpress XAF views and collection sources (DevExpress.ExpressApp): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.Xpo;

namespace DevExpress.ExpressApp
{
    /// <summary>Base of list, detail and dashboard views.</summary>
    /// <summary>Something that has a current object and selected objects (a view, or a UI list).</summary>
    public partial interface ISelectionContext
    {
        object CurrentObject { get; set; }
        IList SelectedObjects { get; }
        SelectionType SelectionType { get; }
        string Name { get; }
        bool IsRoot { get; }
        event EventHandler CurrentObjectChanged;
        event EventHandler SelectionChanged;
    }

    public abstract partial class View : ISelectionContext, IDisposable
    {
        private object control;
        private string caption;

        protected View(XafApplication application, IObjectSpace objectSpace, bool isRoot)
        {
            Application = application;
            ObjectSpace = objectSpace;
            IsRoot = isRoot;
            if (isRoot && objectSpace != null && objectSpace.Owner == null) objectSpace.Owner = this;
            AllowEdit = new BoolList(true);
            AllowNew = new BoolList(true);
            AllowDelete = new BoolList(true);
        }

        public XafApplication Application { get; }
        public IObjectSpace ObjectSpace { get; protected set; }
        public string Id { get; set; }
        string ISelectionContext.Name => Id;
        public ITypeInfo ObjectTypeInfo { get; protected set; }
        /// <summary>The object type even when no types info is available.</summary>
        internal Type ObjectTypeCore => ObjectTypeInfo?.Type ?? objectType;
        internal Type objectType;
        public virtual string Caption { get => caption ?? Model?.Caption ?? Id; set { caption = value; CaptionChanged?.Invoke(this, EventArgs.Empty); } }
        public IModelView Model { get; private set; }
        protected void SetModel(IModelView model) => Model = model;
        public bool IsRoot { get; set; }
        public object Tag { get; set; }
        public BoolList AllowEdit { get; }
        public BoolList AllowNew { get; }
        public BoolList AllowDelete { get; }
        public object Control => control;
        public bool IsControlCreated => control != null;
        public bool IsDisposed { get; private set; }
        public virtual object CurrentObject { get; set; }
        public virtual IList SelectedObjects => CurrentObject == null ? new object[0] : new[] { CurrentObject };
        public virtual SelectionType SelectionType => SelectionType.Full;
        public virtual string ErrorMessages => string.Empty;

        public event EventHandler ControlsCreating;
        public event EventHandler ControlsCreated;
        public event EventHandler CurrentObjectChanged;
        public event EventHandler SelectionChanged;
        public event EventHandler CaptionChanged;
        public event EventHandler<CancelEventArgs> QueryCanClose;
        public event EventHandler<CancelEventArgs> QueryCanChangeCurrentObject;
        public event EventHandler<CancelEventArgs> ModelSaving;
        public event EventHandler ModelSaved;
        public event EventHandler Closing;
        public event EventHandler Closed;
        public event EventHandler<CancelEventArgs> Disposing;
        public event EventHandler Disposed;

        /// <summary>Creates the view's control (once).</summary>
        public void CreateControls()
        {
            if (control != null) return;
            ControlsCreating?.Invoke(this, EventArgs.Empty);
            control = CreateControlsCore();
            ControlsCreated?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>The UI host's control for the view (see ViewControlFactory), or a placeholder without a host.</summary>
        protected virtual object CreateControlsCore() => ViewControlFactory?.Invoke(this) ?? new object();
        public virtual void BreakLinksToControls() => control = null;

        protected virtual void OnCurrentObjectChanged() => CurrentObjectChanged?.Invoke(this, EventArgs.Empty);
        protected virtual void OnSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);
        public bool CanChangeCurrentObject()
        {
            var e = new CancelEventArgs();
            QueryCanChangeCurrentObject?.Invoke(this, e);
            return !e.Cancel;
        }
        public bool CanClose()
        {
            var e = new CancelEventArgs();
            QueryCanClose?.Invoke(this, e);
            return !e.Cancel;
        }
        public virtual void SaveModel()
        {
            var e = new CancelEventArgs();
            ModelSaving?.Invoke(this, e);
            if (e.Cancel) return;
            SaveModelCore();
            ModelSaved?.Invoke(this, EventArgs.Empty);
        }
        protected virtual void SaveModelCore() { }
        public virtual void LoadModel() { }
        public virtual void Refresh() => ObjectSpace?.Refresh();
        public virtual void RefreshDataSource() { }

        public bool Close() => Close(true);
        public virtual bool Close(bool checkCanClose)
        {
            if (checkCanClose && !CanClose()) return false;
            Closing?.Invoke(this, EventArgs.Empty);
            Closed?.Invoke(this, EventArgs.Empty);
            Dispose();
            return true;
        }

        public bool IsSameObjectSpace(View view) => view != null && view.ObjectSpace == ObjectSpace;

        public virtual void Dispose()
        {
            if (IsDisposed) return;
            var e = new CancelEventArgs();
            Disposing?.Invoke(this, e);
            if (e.Cancel) return;
            IsDisposed = true;
            control = null;
            Disposed?.Invoke(this, EventArgs.Empty);
        }
        public override string ToString() => Id ?? base.ToString();
    }

    public enum SelectionType { None = 0, FocusedObject = 1, MultipleSelection = 2, TemporarySelection = 4, Full = 7 }

    /// <summary>A view that shows objects of one type.</summary>
    public abstract partial class ObjectView : View
    {
        private object currentObject;
        protected ObjectView(XafApplication application, IObjectSpace objectSpace, Type objectType, bool isRoot)
            : base(application, objectSpace, isRoot)
        {
            this.objectType = objectType;
            ObjectTypeInfo = objectType == null ? null : XafTypesInfo.Instance?.FindTypeInfo(objectType);
        }
        public new IModelObjectView Model { get => base.Model as IModelObjectView; }
        public override object CurrentObject
        {
            get => currentObject;
            set
            {
                if (ReferenceEquals(currentObject, value)) return;
                if (!CanChangeCurrentObject()) return;
                currentObject = value;
                OnCurrentObjectChanged();
            }
        }
    }

    /// <summary>A view made of view items (detail and dashboard views).</summary>
    public abstract partial class CompositeView : ObjectView
    {
        private readonly List<ViewItem> items = new List<ViewItem>();
        protected CompositeView(XafApplication application, IObjectSpace objectSpace, Type objectType, bool isRoot)
            : base(application, objectSpace, objectType, isRoot) { }

        public IList<ViewItem> Items => items;
        public void AddItem(ViewItem item) { if (item != null && !items.Contains(item)) items.Add(item); }
        public void RemoveItem(ViewItem item) => items.Remove(item);
        public ViewItem FindItem(string id) => items.FirstOrDefault(i => i.Id == id);
        public IList<T> GetItems<T>() => items.OfType<T>().ToList();
        public ViewItem this[string id] => FindItem(id);
    }

    /// <summary>Shows one object.</summary>
    public partial class DetailView : CompositeView
    {
        private ViewEditMode viewEditMode = ViewEditMode.Edit;
        public DetailView(IModelDetailView model, IObjectSpace objectSpace, object obj, XafApplication application, bool isRoot)
            : base(application, objectSpace, obj?.GetType() ?? (model?.ModelClass?.TypeInfo?.Type), isRoot)
        {
            SetModel(model);
            Id = model?.Id;
            CurrentObject = obj;
            // Rolled back (Cancel) or reloaded (Refresh): the editors show the object's values again, not what the user typed.
            if (objectSpace == null) return;
            EventHandler refresh = (s, e) => { if (!IsDisposed) Refresh(); };
            objectSpace.RolledBack += refresh;
            objectSpace.Reloaded += refresh;
        }
        public new IModelDetailView Model => base.Model as IModelDetailView;
        public ViewEditMode ViewEditMode
        {
            get => viewEditMode;
            set { if (viewEditMode == value) return; viewEditMode = value; ViewEditModeChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler ViewEditModeChanged;
        /// <summary>The property editors show the current object's values again.</summary>
        public override void Refresh()
        {
            foreach (var editor in GetItems<PropertyEditor>()) editor.Refresh();
        }
    }

    /// <summary>Shows a list of objects from a collection source.</summary>
    public partial class ListView : ObjectView
    {
        private ListEditor editor;
        public ListView(IModelListView model, CollectionSourceBase collectionSource, XafApplication application, bool isRoot)
            : base(application, collectionSource?.ObjectSpace, collectionSource?.ObjectType, isRoot)
        {
            SetModel(model);
            Id = model?.Id;
            CollectionSource = collectionSource;
            if (ObjectTypeInfo == null) ObjectTypeInfo = collectionSource?.ObjectTypeInfo;
            // The collection shows the members of the model's visible columns (none without a model).
            if (collectionSource != null && collectionSource.DisplayableProperties == null)
                collectionSource.DisplayableProperties = model?.Columns == null ? string.Empty
                    : string.Join(";", model.Columns.Where(c => !(c.Index < 0)).Select(c => c.PropertyName));
        }
        public ListView(CollectionSourceBase collectionSource, ListEditor editor, bool isRoot, XafApplication application)
            : this(null, collectionSource, application, isRoot)
        {
            Editor = editor;
        }

        public new IModelListView Model => base.Model as IModelListView;
        public CollectionSourceBase CollectionSource { get; }
        public ListEditor Editor
        {
            get => editor;
            set
            {
                editor = value;
                // The view's current object follows the editor's focused object, its selection the editor's selection;
                // the editor's ProcessSelectedItem (double click, Enter) is the view's.
                if (value != null)
                {
                    value.FocusedObjectChanged += (s, e) => { if (s == editor) CurrentObject = editor.FocusedObject; };
                    value.SelectionChanged += (s, e) => { if (s == editor) SetSelection(editor.SelectedObjects); };
                    value.ProcessSelectedItem += (s, e) => { if (s == editor) ProcessSelectedItem?.Invoke(this, new CustomProcessSelectedItemEventArgs(CurrentObject)); };
                }
                EditorChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler EditorChanged;
        public event EventHandler<CustomizeDisplayablePropertiesEventArgs> CustomizeDisplayableProperties;
        /// <summary>The detail view shown next to the list (master-detail mode).</summary>
        public DetailView EditView { get; set; }

        protected override object CreateControlsCore()
        {
            var e = new CustomizeDisplayablePropertiesEventArgs(CollectionSource?.DisplayableProperties);
            CustomizeDisplayableProperties?.Invoke(this, e);
            if (CollectionSource != null) CollectionSource.DisplayableProperties = e.DisplayableProperties;
            CreateEditorControls();
            // The list editor's control is the view's control; the host's list grid shows views without an editor.
            return Editor?.Control ?? base.CreateControlsCore();
        }
        public event EventHandler<CustomProcessSelectedItemEventArgs> ProcessSelectedItem;

        private IList selectedObjects = new List<object>();
        public override IList SelectedObjects => selectedObjects;
        /// <summary>Called by the list editor when its selection changes.</summary>
        public void SetSelection(IEnumerable objects)
        {
            selectedObjects = objects?.Cast<object>().ToList() ?? new List<object>();
            CurrentObject = selectedObjects.Count > 0 ? selectedObjects[0] : null;
            OnSelectionChanged();
        }
        public override void Refresh()
        {
            ObjectSpace?.Refresh();
            CollectionSource?.Reload();
        }
        public override void RefreshDataSource() => CollectionSource?.ResetCollection();
        public override void Dispose()
        {
            base.Dispose();
            EditView?.Dispose();
            CollectionSource?.Dispose();
        }
    }

    public partial class CustomizeDisplayablePropertiesEventArgs : EventArgs
    {
        public CustomizeDisplayablePropertiesEventArgs(string displayableProperties) { DisplayableProperties = displayableProperties; }
        public string DisplayableProperties { get; set; }
    }

    public partial class CustomProcessSelectedItemEventArgs : HandledEventArgs
    {
        public CustomProcessSelectedItemEventArgs(object obj) { Object = obj; }
        public object Object { get; }
    }

    public enum CollectionSourceMode { Normal, Proxy }
    public enum CollectionSourceDataAccessMode { Client, Server, DataView, ServerView, InstantFeedback, InstantFeedbackView }

    /// <summary>Criteria of a collection source, by name.</summary>
    public partial class CriteriaDictionary : Dictionary<string, CriteriaOperator>
    {
        public event EventHandler Changed;
        public new CriteriaOperator this[string key]
        {
            get => TryGetValue(key, out var c) ? c : null;
            set { base[key] = value; Changed?.Invoke(this, EventArgs.Empty); }
        }
        public new void Add(string key, CriteriaOperator value) { base.Add(key, value); Changed?.Invoke(this, EventArgs.Empty); }
        public new bool Remove(string key) { var r = base.Remove(key); if (r) Changed?.Invoke(this, EventArgs.Empty); return r; }
        public new void Clear() { base.Clear(); Changed?.Invoke(this, EventArgs.Empty); }
        public CriteriaOperator GetCriteria() => CriteriaOperator.And(Values.Where(v => !ReferenceEquals(v, null)).ToArray());
    }

    /// <summary>Supplies the objects a list view shows.</summary>
    public abstract partial class CollectionSourceBase : IDisposable
    {
        private IList list;

        protected CollectionSourceBase(IObjectSpace objectSpace, CollectionSourceMode mode = CollectionSourceMode.Normal)
        {
            ObjectSpace = objectSpace;
            Mode = mode;
            Criteria.Changed += (s, e) => { ResetCollection(); CriteriaApplied?.Invoke(this, EventArgs.Empty); };
        }

        public IObjectSpace ObjectSpace { get; }
        public CollectionSourceMode Mode { get; }
        public abstract ITypeInfo ObjectTypeInfo { get; }
        public virtual Type ObjectType => ObjectTypeInfo?.Type;
        public CriteriaDictionary Criteria { get; } = new CriteriaDictionary();
        public IList<SortProperty> Sorting { get; set; } = new List<SortProperty>();
        public string DisplayableProperties { get; set; }
        public CollectionSourceDataAccessMode DataAccessMode { get; set; } = CollectionSourceDataAccessMode.Client;
        public int TopReturnedObjects { get; set; }
        public bool AllowAdd { get; set; } = true;
        public bool AllowRemove { get; set; } = true;
        public bool IsLoaded => list != null;
        public bool IsDisposed { get; private set; }

        public IList List => list ?? (list = CreateList());
        public object Collection => List;

        public event EventHandler CollectionChanged;
        public event EventHandler CollectionReloaded;
        public event EventHandler CriteriaApplied;

        protected abstract IList CreateList();

        public void SetCriteria(string key, string criteria) => Criteria[key] = CriteriaOperator.Parse(criteria);
        public void SetCriteria<T>(string key, System.Linq.Expressions.Expression<Func<T, bool>> lambda) => Criteria[key] = CriteriaOperator.FromLambda(lambda);

        public virtual int GetCount() => List.Count;
        public virtual void Add(object obj) { if (!List.Contains(obj)) List.Add(obj); CollectionChanged?.Invoke(this, EventArgs.Empty); }
        public virtual void Remove(object obj) { List.Remove(obj); CollectionChanged?.Invoke(this, EventArgs.Empty); }
        public void ResetCollection() => ResetCollection(false);
        public virtual void ResetCollection(bool silent)
        {
            list = null;
            if (!silent) CollectionChanged?.Invoke(this, EventArgs.Empty);
        }
        public virtual void Reload()
        {
            list = null;
            CollectionReloaded?.Invoke(this, EventArgs.Empty);
        }
        public virtual void Dispose()
        {
            IsDisposed = true;
            list = null;
        }
    }

    /// <summary>The objects of one type that fit the criteria.</summary>
    public partial class CollectionSource : CollectionSourceBase
    {
        private readonly ITypeInfo typeInfo;
        private readonly Type objectType;

        public CollectionSource(IObjectSpace objectSpace, Type objectType)
            : this(objectSpace, objectType, CollectionSourceDataAccessMode.Client, CollectionSourceMode.Normal) { }
        public CollectionSource(IObjectSpace objectSpace, Type objectType, bool isServerMode)
            : this(objectSpace, objectType, isServerMode ? CollectionSourceDataAccessMode.Server : CollectionSourceDataAccessMode.Client, CollectionSourceMode.Normal) { }
        public CollectionSource(IObjectSpace objectSpace, Type objectType, CollectionSourceDataAccessMode dataAccessMode)
            : this(objectSpace, objectType, dataAccessMode, CollectionSourceMode.Normal) { }
        public CollectionSource(IObjectSpace objectSpace, Type objectType, CollectionSourceDataAccessMode dataAccessMode, CollectionSourceMode mode)
            : base(objectSpace, mode)
        {
            this.objectType = objectType;
            typeInfo = objectSpace?.TypesInfo?.FindTypeInfo(objectType) ?? XafTypesInfo.Instance?.FindTypeInfo(objectType);
            DataAccessMode = dataAccessMode;
        }
        public override ITypeInfo ObjectTypeInfo => typeInfo;
        public override Type ObjectType => objectType;
        protected override IList CreateList()
        {
            if (ObjectSpace == null || objectType == null) return new List<object>();
            // The list ignores Sorting, TopReturnedObjects and DataAccessMode, so it holds every
            // matching object in the order GetObjects returns them. XAF's collection source sorts
            // the objects by Sorting and returns no more than TopReturnedObjects of them.
            var result = ObjectSpace.GetObjects(objectType, Criteria.GetCriteria());
            return result?.Cast<object>().ToList() ?? new List<object>();
        }
    }

    /// <summary>The objects of a master object's collection property.</summary>
    public partial class PropertyCollectionSource : CollectionSourceBase
    {
        public PropertyCollectionSource(IObjectSpace objectSpace, Type masterObjectType, object masterObject, IMemberInfo memberInfo)
            : this(objectSpace, masterObjectType, masterObject, memberInfo, CollectionSourceDataAccessMode.Client, CollectionSourceMode.Normal) { }
        public PropertyCollectionSource(IObjectSpace objectSpace, Type masterObjectType, object masterObject, IMemberInfo memberInfo, CollectionSourceDataAccessMode dataAccessMode, CollectionSourceMode mode)
            : base(objectSpace, mode)
        {
            MasterObjectType = masterObjectType;
            MasterObject = masterObject;
            MemberInfo = memberInfo;
            DataAccessMode = dataAccessMode;
        }
        public Type MasterObjectType { get; }
        public object MasterObject { get; private set; }
        public IMemberInfo MemberInfo { get; }
        public override ITypeInfo ObjectTypeInfo => MemberInfo?.ListElementTypeInfo;
        public event EventHandler MasterObjectChanged;
        public void SetMasterObject(object masterObject)
        {
            MasterObject = masterObject;
            ResetCollection();
            MasterObjectChanged?.Invoke(this, EventArgs.Empty);
        }
        protected override IList CreateList()
        {
            if (MasterObject == null || MemberInfo == null) return new List<object>();
            var value = MemberInfo.GetValue(MasterObject) as IEnumerable;
            // Left out by the stand-in: apply Criteria to the property's collection.
            // The property's own list (an association collection): objects added to it show in the view.
            return value as IList ?? value?.Cast<object>().ToList() ?? new List<object>();
        }
    }
}
