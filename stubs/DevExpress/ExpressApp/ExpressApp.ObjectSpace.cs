// Stand-in for DevExpress XAF object spaces (DevExpress.ExpressApp: IObjectSpace, BaseObjectSpace, providers, event args): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.DC;
using DevExpress.Xpo;

namespace DevExpress.ExpressApp
{
    /// <summary>A unit of work over business objects: query, create, change, commit.</summary>
    public partial interface IObjectSpace : IDisposable
    {
        ITypesInfo TypesInfo { get; }
        object Owner { get; set; }
        bool IsModified { get; }
        IList ModifiedObjects { get; }
        bool IsDisposed { get; }
        IServiceProvider ServiceProvider { get; set; }

        T CreateObject<T>();
        object CreateObject(Type type);
        T GetObject<T>(T obj);
        object GetObject(object obj);
        T GetObjectByKey<T>(object key);
        object GetObjectByKey(Type type, object key);
        T FindObject<T>(CriteriaOperator criteria);
        T FindObject<T>(CriteriaOperator criteria, bool inTransaction);
        object FindObject(Type type, CriteriaOperator criteria);
        object FindObject(Type type, CriteriaOperator criteria, bool inTransaction);
        IList<T> GetObjects<T>();
        IList<T> GetObjects<T>(CriteriaOperator criteria);
        IList<T> GetObjects<T>(CriteriaOperator criteria, bool inTransaction);
        IList GetObjects(Type type);
        IList GetObjects(Type type, CriteriaOperator criteria);
        IList GetObjects(Type type, CriteriaOperator criteria, bool inTransaction);
        IQueryable<T> GetObjectsQuery<T>(bool inTransaction = false);
        int GetObjectsCount(Type objectType, CriteriaOperator criteria);
        IList CreateCollection(Type objectType);
        IList CreateCollection(Type objectType, CriteriaOperator criteria);
        IList CreateCollection(Type objectType, CriteriaOperator criteria, IList<SortProperty> sorting);
        IList CreateDataView(Type objectType, string expressions, CriteriaOperator criteria, IList<SortProperty> sorting);
        object GetKeyValue(object obj);
        string GetKeyValueAsString(object obj);
        string GetKeyPropertyName(Type objectType);
        Type GetKeyPropertyType(Type objectType);
        object GetObjectKey(Type objectType, string objectKeyString);
        bool? IsObjectFitForCriteria(object obj, CriteriaOperator criteria);
        bool IsNewObject(object obj);
        bool IsDeletedObject(object obj);
        bool IsDisposedObject(object obj);
        bool IsObjectToSave(object obj);
        bool IsObjectToDelete(object obj);
        bool CanInstantiate(Type type);
        bool IsKnownType(Type type);
        void SetModified(object obj);
        void SetModified(object obj, IMemberInfo memberInfo);
        void RemoveFromModifiedObjects(object obj);
        void Delete(object obj);
        void Delete(IList objects);
        void CommitChanges();
        void Rollback();
        void Rollback(bool askConfirmation);
        bool Refresh();
        object ReloadObject(object obj);
        void ReloadCollection(object collection);
        void ApplyCriteria(object collection, CriteriaOperator criteria);
        IList<object> GetObjectsToSave(bool includeParent);

        event EventHandler<ObjectChangedEventArgs> ObjectChanged;
        event EventHandler<CancelEventArgs> Committing;
        event EventHandler Committed;
        event EventHandler<ObjectManipulatingEventArgs> ObjectSaving;
        event EventHandler<ObjectManipulatingEventArgs> ObjectSaved;
        event EventHandler<ObjectsManipulatingEventArgs> ObjectDeleting;
        event EventHandler<ObjectsManipulatingEventArgs> ObjectDeleted;
        event EventHandler<ObjectManipulatingEventArgs> ObjectReloaded;
        event EventHandler<CancelEventArgs> RollingBack;
        event EventHandler RolledBack;
        event EventHandler<CancelEventArgs> Refreshing;
        event EventHandler Reloaded;
        event EventHandler<HandledEventArgs> CustomRefresh;
        event EventHandler<HandledEventArgs> CustomCommitChanges;
        event EventHandler ModifiedChanged;
        event EventHandler<ObjectsGettingEventArgs> ObjectsGetting;
        event EventHandler<ObjectByKeyGettingEventArgs> ObjectByKeyGetting;
        event EventHandler Disposed;
    }

    /// <summary>Implemented by objects that want to know their object space.</summary>
    public partial interface IObjectSpaceLink
    {
        IObjectSpace ObjectSpace { get; set; }
    }

    /// <summary>Lifecycle callbacks for non-XPO business objects.</summary>
    public partial interface IXafEntityObject
    {
        void OnCreated();
        void OnLoaded();
        void OnSaving();
    }

    public partial interface IObjectSpaceProvider : IDisposable
    {
        IObjectSpace CreateObjectSpace();
        IObjectSpace CreateUpdatingObjectSpace(bool allowUpdateSchema);
        ITypesInfo TypesInfo { get; }
        string ConnectionString { get; set; }
        Type ModuleInfoType { get; }
        void UpdateSchema();
        bool IsCompatibleWith(Type objectType);
    }

    public partial interface INonsecuredObjectSpaceProvider
    {
        IObjectSpace CreateNonsecuredObjectSpace();
    }

    /// <summary>Data locking (optimistic concurrency) helpers of an object space.</summary>
    public partial interface IDataLockingManager
    {
        bool IsActive { get; }
        DataLockingInfo GetDataLockingInfo();
        void MergeData(DataLockingInfo info);
        void RefreshData(DataLockingInfo info);
    }

    public partial class DataLockingInfo
    {
        public DataLockingInfo(bool isLocked, bool canMerge, ObjectLockingInfo[] objectLockingInfo)
        {
            IsLocked = isLocked;
            CanMerge = canMerge;
            ObjectLockingInfo = objectLockingInfo ?? new ObjectLockingInfo[0];
        }
        public bool IsLocked { get; }
        public bool CanMerge { get; }
        public ObjectLockingInfo[] ObjectLockingInfo { get; }
    }

    public partial class ObjectLockingInfo
    {
        public ObjectLockingInfo(object lockedObject, bool canMerge, string[] serverSideModifiedMemberNames)
        {
            LockedObject = lockedObject;
            CanMerge = canMerge;
            ServerSideModifiedMemberNames = serverSideModifiedMemberNames;
        }
        public object LockedObject { get; }
        public bool CanMerge { get; }
        public string[] ServerSideModifiedMemberNames { get; }
    }

    /// <summary>
    /// Object space base: tracks created, changed and deleted objects and raises the commit/rollback events.
    /// Storage is done by the derived classes' *Core members.
    /// </summary>
    public abstract partial class BaseObjectSpace : IObjectSpace
    {
        private readonly List<object> modifiedObjects = new List<object>();
        private readonly List<object> newObjects = new List<object>();
        private readonly List<object> deletedObjects = new List<object>();
        private bool isModified;

        protected BaseObjectSpace(ITypesInfo typesInfo)
        {
            TypesInfo = typesInfo ?? XafTypesInfo.Instance;
        }

        public ITypesInfo TypesInfo { get; }
        public object Owner { get; set; }
        public IServiceProvider ServiceProvider { get; set; }
        public bool IsDisposed { get; private set; }
        public virtual bool IsModified => isModified || modifiedObjects.Count > 0;
        public IList ModifiedObjects => modifiedObjects.ToList();

        public event EventHandler<ObjectChangedEventArgs> ObjectChanged;
        public event EventHandler<CancelEventArgs> Committing;
        public event EventHandler Committed;
        public event EventHandler<ObjectManipulatingEventArgs> ObjectSaving;
        public event EventHandler<ObjectManipulatingEventArgs> ObjectSaved;
        public event EventHandler<ObjectsManipulatingEventArgs> ObjectDeleting;
        public event EventHandler<ObjectsManipulatingEventArgs> ObjectDeleted;
        public event EventHandler<ObjectManipulatingEventArgs> ObjectReloaded;
        public event EventHandler<CancelEventArgs> RollingBack;
        public event EventHandler RolledBack;
        public event EventHandler<CancelEventArgs> Refreshing;
        public event EventHandler Reloaded;
        public event EventHandler<HandledEventArgs> CustomRefresh;
        public event EventHandler<HandledEventArgs> CustomCommitChanges;
        public event EventHandler ModifiedChanged;
        public event EventHandler<ObjectsGettingEventArgs> ObjectsGetting;
        public event EventHandler<ObjectByKeyGettingEventArgs> ObjectByKeyGetting;
        public event EventHandler Disposed;

        // --- storage, done by the derived object spaces ---
        protected abstract object CreateObjectCore(Type type);
        protected abstract IList GetObjectsCore(Type type, CriteriaOperator criteria, bool inTransaction);
        protected abstract object GetObjectByKeyCore(Type type, object key);
        protected abstract void CommitChangesCore(IList<object> toSave, IList<object> toDelete);
        protected virtual void RollbackCore() { }
        protected virtual object ReloadObjectCore(object obj) => obj;
        public abstract object GetKeyValue(object obj);
        public abstract string GetKeyPropertyName(Type objectType);

        // --- creation / lookup ---
        public T CreateObject<T>() => (T)CreateObject(typeof(T));
        public virtual object CreateObject(Type type)
        {
            var obj = CreateObjectCore(type);
            if (obj is IObjectSpaceLink link) link.ObjectSpace = this;
            if (obj is IXafEntityObject entity) entity.OnCreated();
            newObjects.Add(obj);
            SetModified(obj);
            TrackPropertyChanges(obj);
            return obj;
        }
        public T GetObject<T>(T obj) => (T)GetObject((object)obj);
        public virtual object GetObject(object obj)
        {
            if (obj == null) return null;
            if (IsKnownObject(obj)) return obj;
            var key = FindObjectSpaceKey(obj);
            if (key == null) return obj;
            return GetObjectByKey(obj.GetType(), key) ?? obj;
        }
        protected virtual bool IsKnownObject(object obj) => newObjects.Contains(obj) || modifiedObjects.Contains(obj);
        protected virtual object FindObjectSpaceKey(object obj) => GetKeyValue(obj);

        public T GetObjectByKey<T>(object key) => (T)GetObjectByKey(typeof(T), key);
        public virtual object GetObjectByKey(Type type, object key)
        {
            var e = new ObjectByKeyGettingEventArgs(type, key);
            ObjectByKeyGetting?.Invoke(this, e);
            if (e.Object != null) return e.Object;
            if (key == null) return null;
            return GetObjectByKeyCore(type, key);
        }

        public T FindObject<T>(CriteriaOperator criteria) => FindObject<T>(criteria, false);
        public T FindObject<T>(CriteriaOperator criteria, bool inTransaction) => (T)FindObject(typeof(T), criteria, inTransaction);
        public object FindObject(Type type, CriteriaOperator criteria) => FindObject(type, criteria, false);
        public virtual object FindObject(Type type, CriteriaOperator criteria, bool inTransaction)
            => GetObjects(type, criteria, inTransaction).Cast<object>().FirstOrDefault();

        public IList<T> GetObjects<T>() => GetObjects<T>(null, false);
        public IList<T> GetObjects<T>(CriteriaOperator criteria) => GetObjects<T>(criteria, false);
        public IList<T> GetObjects<T>(CriteriaOperator criteria, bool inTransaction) => GetObjects(typeof(T), criteria, inTransaction).Cast<T>().ToList();
        public IList GetObjects(Type type) => GetObjects(type, null, false);
        public IList GetObjects(Type type, CriteriaOperator criteria) => GetObjects(type, criteria, false);
        public virtual IList GetObjects(Type type, CriteriaOperator criteria, bool inTransaction)
        {
            var e = new ObjectsGettingEventArgs(type, criteria, null);
            ObjectsGetting?.Invoke(this, e);
            if (e.Objects != null) return e.Objects as IList ?? e.Objects.Cast<object>().ToList();
            return GetObjectsCore(type, criteria, inTransaction);
        }
        public virtual IQueryable<T> GetObjectsQuery<T>(bool inTransaction = false) => GetObjects<T>(null, inTransaction).AsQueryable();
        public virtual int GetObjectsCount(Type objectType, CriteriaOperator criteria) => GetObjects(objectType, criteria).Count;

        public IList CreateCollection(Type objectType) => CreateCollection(objectType, null, null);
        public IList CreateCollection(Type objectType, CriteriaOperator criteria) => CreateCollection(objectType, criteria, null);
        /// <summary>
        /// Sorting is ignored in this stub: the collection comes back in whatever order GetObjects
        /// returns, unlike XAF, which applies the given sort properties to the collection.
        /// </summary>
        public virtual IList CreateCollection(Type objectType, CriteriaOperator criteria, IList<SortProperty> sorting) => GetObjects(objectType, criteria);
        public virtual IList CreateDataView(Type objectType, string expressions, CriteriaOperator criteria, IList<SortProperty> sorting)
        {
            // Left out by the stand-in: evaluate the expressions per row; the rows are records over the objects.
            var names = (expressions ?? string.Empty).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // The sorting argument is ignored here too, so rows keep the order of GetObjects. Each
            // name is read as a public property of the object's runtime class, and a name with no
            // such property gives null. XAF instead sorts the rows and evaluates each name as a
            // criteria-language expression.
            return GetObjects(objectType, criteria).Cast<object>().Select(o => (object)new ObjectRecord(o, GetKeyValue(o), names)).ToList();
        }

        public string GetKeyValueAsString(object obj) => GetKeyValue(obj)?.ToString();
        public virtual Type GetKeyPropertyType(Type objectType) => TypesInfo?.FindTypeInfo(objectType)?.KeyMember?.MemberType;
        public virtual object GetObjectKey(Type objectType, string objectKeyString)
        {
            var keyType = GetKeyPropertyType(objectType);
            if (keyType == typeof(Guid)) return Guid.Parse(objectKeyString);
            if (keyType == null) return objectKeyString;
            return Convert.ChangeType(objectKeyString, keyType, System.Globalization.CultureInfo.InvariantCulture);
        }
        public virtual bool? IsObjectFitForCriteria(object obj, CriteriaOperator criteria) => CriteriaOperator.Fit(criteria, obj);

        public virtual bool IsNewObject(object obj) => newObjects.Contains(obj);
        public virtual bool IsDeletedObject(object obj) => deletedObjects.Contains(obj);
        /// <summary>
        /// Always false in this stub, so an object is never reported as disposed.
        /// </summary>
        public virtual bool IsDisposedObject(object obj) => false;
        public virtual bool IsObjectToSave(object obj) => modifiedObjects.Contains(obj);
        public virtual bool IsObjectToDelete(object obj) => deletedObjects.Contains(obj);
        public virtual bool CanInstantiate(Type type) => IsKnownType(type) && !type.IsAbstract;
        public virtual bool IsKnownType(Type type) => type != null && !type.IsInterface;

        // --- change tracking ---
        public void SetModified(object obj) => SetModified(obj, null);
        public virtual void SetModified(object obj, IMemberInfo memberInfo)
        {
            bool wasModified = IsModified;
            if (obj != null && !modifiedObjects.Contains(obj)) modifiedObjects.Add(obj);
            isModified = true;
            if (!wasModified) ModifiedChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>Called by objects (or the data layer) when a property changes.</summary>
        public virtual void OnObjectChanged(object obj, IMemberInfo memberInfo, string propertyName, object oldValue, object newValue)
        {
            SetModified(obj, memberInfo);
            ObjectChanged?.Invoke(this, new ObjectChangedEventArgs(obj, propertyName, memberInfo, oldValue, newValue));
        }
        public virtual void RemoveFromModifiedObjects(object obj)
        {
            modifiedObjects.Remove(obj);
            if (modifiedObjects.Count == 0) isModified = false;
        }
        public void Delete(object obj)
        {
            if (obj is IList list && !(obj is string)) { Delete(list); return; }
            Delete(new[] { obj });
        }
        public virtual void Delete(IList objects)
        {
            var items = objects.Cast<object>().ToList();
            ObjectDeleting?.Invoke(this, new ObjectsManipulatingEventArgs(items));
            foreach (var o in items)
            {
                if (newObjects.Remove(o)) { modifiedObjects.Remove(o); continue; }
                if (!deletedObjects.Contains(o)) deletedObjects.Add(o);
                SetModified(o);
            }
            ObjectDeleted?.Invoke(this, new ObjectsManipulatingEventArgs(items));
        }

        public virtual IList<object> GetObjectsToSave(bool includeParent) => modifiedObjects.Where(o => !deletedObjects.Contains(o)).ToList();

        public virtual void CommitChanges()
        {
            var custom = new HandledEventArgs();
            CustomCommitChanges?.Invoke(this, custom);
            if (custom.Handled) return;
            var cancel = new CancelEventArgs();
            Committing?.Invoke(this, cancel);
            if (cancel.Cancel) return;
            var toSave = GetObjectsToSave(false);
            foreach (var o in toSave)
            {
                ObjectSaving?.Invoke(this, new ObjectManipulatingEventArgs(o));
                if (o is IXafEntityObject entity) entity.OnSaving();
            }
            CommitChangesCore(toSave, deletedObjects.ToList());
            // A handler that commits again commits only what changed since.
            ClearTracking();
            foreach (var o in toSave) ObjectSaved?.Invoke(this, new ObjectManipulatingEventArgs(o));
            Committed?.Invoke(this, EventArgs.Empty);
        }
        public void Rollback() => Rollback(false);
        public virtual void Rollback(bool askConfirmation)
        {
            var cancel = new CancelEventArgs();
            RollingBack?.Invoke(this, cancel);
            if (cancel.Cancel) return;
            RollbackCore();
            ClearTracking();
            RolledBack?.Invoke(this, EventArgs.Empty);
        }
        private void ClearTracking()
        {
            bool wasModified = IsModified;
            modifiedObjects.Clear();
            newObjects.Clear();
            deletedObjects.Clear();
            isModified = false;
            if (wasModified) ModifiedChanged?.Invoke(this, EventArgs.Empty);
        }
        public virtual bool Refresh()
        {
            var custom = new HandledEventArgs();
            CustomRefresh?.Invoke(this, custom);
            if (custom.Handled) return true;
            var cancel = new CancelEventArgs();
            Refreshing?.Invoke(this, cancel);
            if (cancel.Cancel) return false;
            RollbackCore();
            ClearTracking();
            Reloaded?.Invoke(this, EventArgs.Empty);
            return true;
        }
        public virtual object ReloadObject(object obj)
        {
            var result = ReloadObjectCore(obj);
            RemoveFromModifiedObjects(obj);
            ObjectReloaded?.Invoke(this, new ObjectManipulatingEventArgs(result));
            return result;
        }
        /// <summary>
        /// Empty body: a collection passed here is not reloaded in this stub, unlike XAF, which
        /// re-reads its contents from the data store.
        /// </summary>
        public virtual void ReloadCollection(object collection) { }
        /// <summary>
        /// Empty body: the criteria is not applied and the collection keeps its current contents,
        /// unlike XAF, which filters the collection by the given criteria.
        /// </summary>
        public virtual void ApplyCriteria(object collection, CriteriaOperator criteria) { }

        protected void RaiseLoaded(object obj)
        {
            if (obj is IObjectSpaceLink link) link.ObjectSpace = this;
            if (obj is IXafEntityObject entity) entity.OnLoaded();
            TrackPropertyChanges(obj);
        }

        private readonly HashSet<object> trackedObjects = new HashSet<object>(ReferenceEqualityComparer.Default);
        /// <summary>Raises ObjectChanged (and marks the object modified) when the object reports a property change.</summary>
        protected void TrackPropertyChanges(object obj)
        {
            if (!(obj is INotifyPropertyChanged npc) || !trackedObjects.Add(obj)) return;
            // Persistent objects report the old and new value with their change.
            if (obj is DevExpress.Xpo.PersistentBase pb)
                pb.Changed += (s, e) => { if (!IsDisposed && e.PropertyName != null && (e.Reason == DevExpress.Xpo.ObjectChangeReason.PropertyChanged || e.Reason == DevExpress.Xpo.ObjectChangeReason.SetPropertyValue || e.Reason == DevExpress.Xpo.ObjectChangeReason.CollectionChanged)) OnObjectChanged(s, null, e.PropertyName, e.OldValue, e.NewValue); };
            else
                npc.PropertyChanged += (s, e) => { if (!IsDisposed) OnObjectChanged(s, null, e.PropertyName, null, null); };
        }
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Default = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        public virtual void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>An object space that also serves types from additional object spaces.</summary>
    public abstract partial class CompositeObjectSpace : BaseObjectSpace
    {
        protected CompositeObjectSpace(ITypesInfo typesInfo) : base(typesInfo) { }
        public IList<IObjectSpace> AdditionalObjectSpaces { get; } = new List<IObjectSpace>();
        public bool AutoCommitAdditionalObjectSpaces { get; set; }
        public bool AutoRefreshAdditionalObjectSpaces { get; set; }
        public bool AutoDisposeAdditionalObjectSpaces { get; set; }

        protected IObjectSpace FindAdditionalObjectSpace(Type type)
            => AdditionalObjectSpaces.FirstOrDefault(os => os.IsKnownType(type));

        public override void CommitChanges()
        {
            base.CommitChanges();
            if (AutoCommitAdditionalObjectSpaces) foreach (var os in AdditionalObjectSpaces) os.CommitChanges();
        }
        public override bool Refresh()
        {
            var result = base.Refresh();
            if (AutoRefreshAdditionalObjectSpaces) foreach (var os in AdditionalObjectSpaces) os.Refresh();
            return result;
        }
        public override void Dispose()
        {
            if (AutoDisposeAdditionalObjectSpaces) foreach (var os in AdditionalObjectSpaces) os.Dispose();
            base.Dispose();
        }
    }

    /// <summary>Object space for non-persistent objects: objects are supplied via ObjectsGetting / ObjectByKeyGetting and kept in memory.</summary>
    public partial class NonPersistentObjectSpace : CompositeObjectSpace
    {
        private readonly List<object> objects = new List<object>();
        public NonPersistentObjectSpace(ITypesInfo typesInfo) : base(typesInfo) { }
        public NonPersistentObjectSpace(ITypesInfo typesInfo, IEntityStore entityStore) : base(typesInfo) { }

        protected override object CreateObjectCore(Type type)
        {
            // Non-persistent XPO classes are made with a session of their own, as XPO makes them.
            var sessionCtor = type.GetConstructor(new[] { typeof(DevExpress.Xpo.Session) });
            var obj = sessionCtor != null ? sessionCtor.Invoke(new object[] { new DevExpress.Xpo.UnitOfWork() }) : Activator.CreateInstance(type);
            objects.Add(obj);
            return obj;
        }
        protected override IList GetObjectsCore(Type type, CriteriaOperator criteria, bool inTransaction)
        {
            var other = FindAdditionalObjectSpace(type);
            if (other != null) return other.GetObjects(type, criteria, inTransaction);
            // Left out by the stand-in: filter by criteria.
            return objects.Where(type.IsInstanceOfType).ToList();
        }
        protected override object GetObjectByKeyCore(Type type, object key)
        {
            var other = FindAdditionalObjectSpace(type);
            if (other != null) return other.GetObjectByKey(type, key);
            return objects.FirstOrDefault(o => type.IsInstanceOfType(o) && Equals(GetKeyValue(o), key));
        }
        protected override void CommitChangesCore(IList<object> toSave, IList<object> toDelete)
        {
            foreach (var o in toDelete) objects.Remove(o);
        }
        public override object GetObject(object obj)
        {
            if (obj == null) return null;
            var other = FindAdditionalObjectSpace(obj.GetType());
            if (other != null) return other.GetObject(obj);
            if (!objects.Contains(obj)) objects.Add(obj);
            return obj;
        }
        public override object GetKeyValue(object obj)
        {
            if (obj == null) return null;
            var other = FindAdditionalObjectSpace(obj.GetType());
            if (other != null) return other.GetKeyValue(obj);
            var key = TypesInfo?.FindTypeInfo(obj.GetType())?.KeyMember;
            return key != null ? key.GetValue(obj) : obj;
        }
        public override string GetKeyPropertyName(Type objectType) => TypesInfo?.FindTypeInfo(objectType)?.KeyMember?.Name;
        public override bool IsKnownType(Type type) => base.IsKnownType(type);
    }

    public partial interface IEntityStore { }

    public partial class NonPersistentObjectSpaceProvider : IObjectSpaceProvider
    {
        public NonPersistentObjectSpaceProvider() : this(XafTypesInfo.Instance, null) { }
        public NonPersistentObjectSpaceProvider(ITypesInfo typesInfo, IEntityStore entityStore) { TypesInfo = typesInfo; }
        public ITypesInfo TypesInfo { get; }
        public string ConnectionString { get; set; }
        public Type ModuleInfoType => null;
        public IObjectSpace CreateObjectSpace() => new NonPersistentObjectSpace(TypesInfo);
        public IObjectSpace CreateUpdatingObjectSpace(bool allowUpdateSchema) => CreateObjectSpace();
        public void UpdateSchema() { }
        public bool IsCompatibleWith(Type objectType) => objectType != null && TypesInfo?.FindTypeInfo(objectType)?.IsPersistent != true;
        public void Dispose() { }
    }

    /// <summary>A row of a data view: the object's key and the values of the requested expressions.</summary>
    public partial class ObjectRecord
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public ObjectRecord(object obj, object key, IEnumerable<string> memberNames)
        {
            ObjectType = obj?.GetType();
            ObjectKeyValue = key;
            foreach (var name in memberNames ?? Enumerable.Empty<string>())
                values[name] = obj?.GetType().GetProperty(name)?.GetValue(obj);
        }
        public Type ObjectType { get; }
        public object ObjectKeyValue { get; }
        public object this[string name] => values.TryGetValue(name, out var v) ? v : null;
        public bool ContainsMember(string name) => values.ContainsKey(name);
    }

    // --- event args ---
    public partial class ObjectChangedEventArgs : EventArgs
    {
        public ObjectChangedEventArgs(object obj, string propertyName, IMemberInfo memberInfo, object oldValue, object newValue)
        {
            Object = obj; PropertyName = propertyName; MemberInfo = memberInfo; OldValue = oldValue; NewValue = newValue;
        }
        public ObjectChangedEventArgs(object obj, string propertyName, object oldValue, object newValue)
            : this(obj, propertyName, null, oldValue, newValue) { }
        public object Object { get; }
        public string PropertyName { get; }
        public IMemberInfo MemberInfo { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }
    public partial class ObjectManipulatingEventArgs : EventArgs
    {
        public ObjectManipulatingEventArgs(object obj) { Object = obj; }
        public object Object { get; }
    }
    public partial class ObjectsManipulatingEventArgs : EventArgs
    {
        public ObjectsManipulatingEventArgs(IList objects) { Objects = objects; }
        public IList Objects { get; }
    }
    public partial class ObjectsGettingEventArgs : EventArgs
    {
        public ObjectsGettingEventArgs(Type objectType, CriteriaOperator criteria, IList<SortProperty> sorting)
        {
            ObjectType = objectType; Criteria = criteria; Sorting = sorting;
        }
        public Type ObjectType { get; }
        public CriteriaOperator Criteria { get; }
        public IList<SortProperty> Sorting { get; }
        public IEnumerable Objects { get; set; }
    }
    public partial class ObjectByKeyGettingEventArgs : EventArgs
    {
        public ObjectByKeyGettingEventArgs(Type objectType, object key) { ObjectType = objectType; Key = key; }
        public Type ObjectType { get; }
        public object Key { get; }
        public object Object { get; set; }
    }
    public partial class ObjectSpaceCreatedEventArgs : EventArgs
    {
        public ObjectSpaceCreatedEventArgs(IObjectSpace objectSpace) { ObjectSpace = objectSpace; }
        public IObjectSpace ObjectSpace { get; }
    }
}
