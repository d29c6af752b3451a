// Stand-in for DevExpress XPO sessions (DevExpress.Xpo: Session, UnitOfWork, NestedUnitOfWork, event args): tracks new/changed/deleted objects and commits them to the data layer's store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    public enum ObjectChangeReason
    {
        Reset, PropertyChanged, SetPropertyValue, CollectionChanged, BeginEdit, EndEdit, CancelEdit,
        ObjectSaved, ObjectDeleted, ObjectLoaded, ObjectReloaded
    }

    public partial class ObjectChangeEventArgs : EventArgs
    {
        public ObjectChangeEventArgs(Session session, object theObject, ObjectChangeReason reason, string propertyName = null, object oldValue = null, object newValue = null)
        {
            Session = session; Object = theObject; Reason = reason; PropertyName = propertyName; OldValue = oldValue; NewValue = newValue;
        }
        public ObjectChangeEventArgs(ObjectChangeReason reason) : this(null, null, reason) { }
        public Session Session { get; }
        public object Object { get; }
        public ObjectChangeReason Reason { get; }
        public string PropertyName { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public delegate void ObjectChangeEventHandler(object sender, ObjectChangeEventArgs e);

    public partial class SessionManipulationEventArgs : EventArgs
    {
        public SessionManipulationEventArgs(Session session) { Session = session; }
        public Session Session { get; }
    }

    public delegate void SessionManipulationEventHandler(object sender, SessionManipulationEventArgs e);

    public partial class ObjectManipulationEventArgs : SessionManipulationEventArgs
    {
        public ObjectManipulationEventArgs(Session session, object theObject) : base(session) { Object = theObject; }
        public object Object { get; }
    }

    public delegate void ObjectManipulationEventHandler(object sender, ObjectManipulationEventArgs e);

    public partial class ObjectsManipulationEventArgs : SessionManipulationEventArgs
    {
        public ObjectsManipulationEventArgs(Session session, ICollection objects) : base(session) { Objects = objects; }
        public ICollection Objects { get; }
    }

    public delegate void ObjectsManipulationEventHandler(object sender, ObjectsManipulationEventArgs e);

    /// <summary>
    /// Loads and saves persistent objects through a data layer. Outside a transaction Save/Delete act at once;
    /// inside one (BeginTransaction, or any UnitOfWork) they are collected and written by CommitTransaction.
    /// </summary>
    public partial class Session : IDisposable, Helpers.ISessionProvider
    {
        static readonly ConditionalWeakTable<IDataStore, InMemoryDataStore> foreignStores = new ConditionalWeakTable<IDataStore, InMemoryDataStore>();
        readonly List<object> objectsToSave = new List<object>();
        readonly List<object> objectsToDelete = new List<object>();
        readonly IDisposable[] disposeOnDisconnect;
        bool explicitTransaction;

        public Session() : this(XpoDefault.DataLayer ?? XpoDefault.GetDataLayer(XpoDefault.ConnectionString ?? "", AutoCreateOption.DatabaseAndSchema)) { }
        public Session(IDataLayer layer, params IDisposable[] disposeOnDisconnect)
        {
            DataLayer = layer ?? throw new ArgumentNullException(nameof(layer));
            this.disposeOnDisconnect = disposeOnDisconnect ?? new IDisposable[0];
            TrackPropertiesModifications = XpoDefault.TrackPropertiesModifications;
            OptimisticLockingReadBehavior = XpoDefault.OptimisticLockingReadBehavior;
        }

        Session Helpers.ISessionProvider.Session => this;

        public IDataLayer DataLayer { get; }
        public XPDictionary Dictionary => DataLayer.Dictionary;
        public IDataStore ConnectionProvider => DataLayer.ConnectionProvider;
        public LockingOption LockingOption { get; set; } = LockingOption.Optimistic;
        public OptimisticLockingReadBehavior OptimisticLockingReadBehavior { get; set; }
        public bool TrackPropertiesModifications { get; set; }
        public bool IsConnected => !IsDisposed;
        public bool IsDisposed { get; private set; }
        public bool IsObjectsLoading { get; protected set; }
        public bool IsObjectsSaving { get; protected set; }
        public virtual bool InTransaction => explicitTransaction;

        internal InMemoryDataStore Store
            => DataLayer.ConnectionProvider as InMemoryDataStore ?? foreignStores.GetValue(DataLayer.ConnectionProvider, _ => new InMemoryDataStore());

        public event ObjectManipulationEventHandler ObjectSaving;
        public event ObjectManipulationEventHandler ObjectSaved;
        public event ObjectManipulationEventHandler ObjectDeleting;
        public event ObjectManipulationEventHandler ObjectDeleted;
        public event ObjectManipulationEventHandler ObjectConstructing;
        public event ObjectChangeEventHandler ObjectChanged;
        public event SessionManipulationEventHandler BeforeCommitTransaction;
        public event SessionManipulationEventHandler AfterCommitTransaction;
        public event SessionManipulationEventHandler BeforeRollbackTransaction;
        public event SessionManipulationEventHandler AfterRollbackTransaction;
        public event SessionManipulationEventHandler Disposed;

        // ---- metadata ----
        public XPClassInfo GetClassInfo(object theObject) => Dictionary.GetClassInfo(theObject ?? throw new ArgumentNullException(nameof(theObject)));
        public XPClassInfo GetClassInfo(Type classType) => Dictionary.GetClassInfo(classType);
        public XPClassInfo GetClassInfo<T>() => Dictionary.GetClassInfo(typeof(T));

        public object GetKeyValue(object theObject) => theObject == null ? null : GetClassInfo(theObject).KeyProperty?.GetValue(theObject);

        // ---- object state ----
        internal void RegisterNewObject(object theObject)
        {
            if (!objectsToSave.Contains(theObject)) objectsToSave.Add(theObject);
            ObjectConstructing?.Invoke(this, new ObjectManipulationEventArgs(this, theObject));
        }

        internal void RaiseObjectChanged(object theObject, ObjectChangeEventArgs e)
        {
            if (!IsObjectsLoading && !objectsToSave.Contains(theObject) && !(theObject is PersistentBase pb && pb.IsDeleted))
                objectsToSave.Add(theObject);
            ObjectChanged?.Invoke(theObject, e);
        }

        public bool IsNewObject(object theObject) => theObject != null && !Store.Contains(theObject);
        public bool IsObjectToSave(object theObject) => objectsToSave.Contains(theObject);
        public bool IsObjectToSave(object theObject, bool includeParent) => IsObjectToSave(theObject);
        public bool IsObjectToDelete(object theObject) => objectsToDelete.Contains(theObject);
        public bool IsObjectToDelete(object theObject, bool includeParent) => IsObjectToDelete(theObject);
        public bool IsObjectMarkedDeleted(object theObject) => theObject is PersistentBase pb && pb.IsDeleted;
        public ICollection GetObjectsToSave() => objectsToSave.ToList();
        public ICollection GetObjectsToSave(bool includeParent) => GetObjectsToSave();
        public ICollection GetObjectsToDelete() => objectsToDelete.ToList();
        public ICollection GetObjectsToDelete(bool includeParent) => GetObjectsToDelete();

        // ---- loading ----
        /// <summary>Stored objects of a type that fit the criteria (deleted ones only when asked).</summary>
        internal IEnumerable<object> QueryObjects(Type type, CriteriaOperator criteria, bool selectDeleted = false)
        {
            return Store.Snapshot(type)
                .Where(o => selectDeleted || !(o is PersistentBase pb && pb.IsDeleted))
                .Where(o => CriteriaOperator.Fit(criteria, o));
        }

        public ICollection GetObjects(XPClassInfo classInfo, CriteriaOperator criteria, SortingCollection sorting, int topSelectedRecords, bool selectDeleted, bool force)
        {
            IEnumerable<object> result = QueryObjects(classInfo.ClassType, criteria, selectDeleted);
            result = SortingCollection.Apply(result, sorting);
            if (topSelectedRecords > 0) result = result.Take(topSelectedRecords);
            return result.ToList();
        }

        public XPQuery<T> Query<T>() => new XPQuery<T>(this);

        public T FindObject<T>(CriteriaOperator criteria) => (T)FindObject(typeof(T), criteria);
        public T FindObject<T>(CriteriaOperator criteria, bool selectDeleted) => (T)FindObject(typeof(T), criteria, selectDeleted);
        public object FindObject(Type classType, CriteriaOperator criteria) => FindObject(classType, criteria, false);
        public object FindObject(Type classType, CriteriaOperator criteria, bool selectDeleted) => QueryObjects(classType, criteria, selectDeleted).FirstOrDefault();
        public object FindObject(XPClassInfo classInfo, CriteriaOperator criteria) => FindObject(classInfo.ClassType, criteria);

        public T GetObjectByKey<T>(object id) => (T)GetObjectByKey(typeof(T), id);
        public T GetObjectByKey<T>(object id, bool alwaysGetFromDb) => GetObjectByKey<T>(id);
        public object GetObjectByKey(Type classType, object id) => GetObjectByKey(GetClassInfo(classType), id);
        public object GetObjectByKey(XPClassInfo classInfo, object id)
        {
            if (id == null) return null;
            var key = classInfo.KeyProperty;
            if (key == null) return null;
            return Store.Snapshot(classInfo.ClassType).FirstOrDefault(o => Equals(key.GetValue(o), id))
                ?? objectsToSave.FirstOrDefault(o => classInfo.ClassType.IsInstanceOfType(o) && Equals(key.GetValue(o), id));
        }

        public Task<T> GetObjectByKeyAsync<T>(object id, CancellationToken cancellationToken = default) => Task.FromResult(GetObjectByKey<T>(id));
        public Task<object> GetObjectByKeyAsync(Type classType, object id, CancellationToken cancellationToken = default) => Task.FromResult(GetObjectByKey(classType, id));
        public Task<T> FindObjectAsync<T>(CriteriaOperator criteria, CancellationToken cancellationToken = default) => Task.FromResult(FindObject<T>(criteria));

        public object GetLoadedObjectByKey(XPClassInfo classInfo, object id) => GetObjectByKey(classInfo, id);

        /// <summary>Re-reads an object from the store. TODO(issue 3): restore stored values once sessions keep their own copies.</summary>
        public object Reload(object theObject) => Reload(theObject, false);
        public object Reload(object theObject, bool forceAggregatesReload)
        {
            if (theObject is PersistentBase pb) pb.ClearModified();
            return theObject;
        }

        public void UpdateSchema(params Type[] types) => UpdateSchema(false, types);
        /// <summary>Registers the classes in the dictionary (the in-memory store needs no tables).</summary>
        public void UpdateSchema(bool dontCreateIfFirstTableNotExist, params Type[] types)
        {
            foreach (var t in types ?? new Type[0]) Dictionary.GetClassInfo(t);
        }
        public void UpdateSchema() { }

        // ---- saving / deleting ----
        public void Save(object theObject)
        {
            if (theObject == null) return;
            if (!objectsToSave.Contains(theObject)) objectsToSave.Add(theObject);
            if (!InTransaction && !IsObjectsSaving) CommitTransactionCore();
        }

        public void Save(ICollection objects)
        {
            if (objects == null) return;
            foreach (var o in objects.Cast<object>().ToList())
                if (!objectsToSave.Contains(o)) objectsToSave.Add(o);
            if (!InTransaction && !IsObjectsSaving) CommitTransactionCore();
        }

        public void Delete(object theObject)
        {
            if (theObject == null || objectsToDelete.Contains(theObject)) return;
            if (theObject is PersistentBase pb) pb.BeforeDelete();
            objectsToSave.Remove(theObject);
            objectsToDelete.Add(theObject);
            if (!InTransaction && !IsObjectsSaving) CommitTransactionCore();
        }

        public void Delete(ICollection objects)
        {
            if (objects == null) return;
            foreach (var o in objects.Cast<object>().ToList()) Delete(o);
        }

        public void PurgeDeletedObjects()
        {
            foreach (var o in Store.Snapshot(typeof(object)).OfType<PersistentBase>().Where(p => p.IsDeleted).ToList())
                Store.Remove(o);
        }

        public void BeginTransaction() => explicitTransaction = true;

        public void CommitTransaction()
        {
            CommitTransactionCore();
            explicitTransaction = false;
        }

        public Task CommitTransactionAsync(CancellationToken cancellationToken = default) { CommitTransaction(); return Task.CompletedTask; }

        public void RollbackTransaction()
        {
            BeforeRollbackTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
            // TODO(issue 3): restore changed members of stored objects (values are not snapshotted yet).
            foreach (var o in objectsToDelete.OfType<PersistentBase>()) o.CancelDelete();
            objectsToSave.Clear();
            objectsToDelete.Clear();
            explicitTransaction = false;
            AfterRollbackTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
        }

        /// <summary>Runs OnSaving/OnDeleting, then writes every pending object to the store.</summary>
        protected void CommitTransactionCore()
        {
            BeforeCommitTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
            IsObjectsSaving = true;
            try
            {
                // OnSaving may create or change more objects: repeat until nothing new is pending.
                // Objects deleted with deferred deletion are saved too (with IsDeleted set).
                var processed = new HashSet<object>();
                while (true)
                {
                    var pending = objectsToSave
                        .Concat(objectsToDelete.Where(o => GetClassInfo(o).IsGCRecordObject))
                        .Where(o => !processed.Contains(o)).ToList();
                    if (pending.Count == 0) break;
                    foreach (var o in pending)
                    {
                        processed.Add(o);
                        (o as PersistentBase)?.DoSaving();
                        if (!objectsToDelete.Contains(o))
                            ObjectSaving?.Invoke(this, new ObjectManipulationEventArgs(this, o));
                    }
                }
                var deleting = objectsToDelete.ToList();
                foreach (var o in deleting)
                {
                    ObjectDeleting?.Invoke(this, new ObjectManipulationEventArgs(this, o));
                }

                var store = Store;
                var saved = objectsToSave.Where(o => !objectsToDelete.Contains(o)).ToList();
                foreach (var o in saved)
                {
                    var ci = GetClassInfo(o);
                    AssignKey(store, ci, o);
                    if (o is PersistentBase pb)
                    {
                        if (ci.HasOptimisticLocking && LockingOption != LockingOption.None)
                            pb.SetServiceField(Metadata.Helpers.ServiceField.OptimisticLockFieldName, (pb.GetServiceField(Metadata.Helpers.ServiceField.OptimisticLockFieldName) ?? -1) + 1);
                    }
                    store.Store(o);
                }
                foreach (var o in deleting)
                {
                    var ci = GetClassInfo(o);
                    if (ci.IsGCRecordObject && o is PersistentBase pb)
                        pb.SetServiceField(Metadata.Helpers.ServiceField.GCRecordFieldName, new Random().Next(1, int.MaxValue));
                    else
                        store.Remove(o);
                }
                objectsToSave.Clear();
                objectsToDelete.Clear();
                foreach (var o in saved)
                {
                    (o as PersistentBase)?.DoSaved();
                    ObjectSaved?.Invoke(this, new ObjectManipulationEventArgs(this, o));
                }
                foreach (var o in deleting)
                {
                    (o as PersistentBase)?.DoDeleted();
                    ObjectDeleted?.Invoke(this, new ObjectManipulationEventArgs(this, o));
                }
                Logger.LogManager.Log(Logger.LogManager.LogCategorySQL, () => $"Commit: {saved.Count} saved, {deleting.Count} deleted", DateTime.Now);
            }
            finally
            {
                IsObjectsSaving = false;
            }
            AfterCommitTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
        }

        static void AssignKey(InMemoryDataStore store, XPClassInfo ci, object o)
        {
            var key = ci.KeyProperty;
            if (key == null) return;
            var value = key.GetValue(o);
            if (key.MemberType == typeof(int))
            {
                if ((int)value == 0 && key.IsAutoGenerate) key.SetValue(o, store.NextIntKey());
                else store.NoteIntKey((int)value);
            }
            else if (key.MemberType == typeof(Guid) && (Guid)value == Guid.Empty && key.IsAutoGenerate)
                key.SetValue(o, Guid.NewGuid());
        }

        public virtual void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            foreach (var d in disposeOnDisconnect) d?.Dispose();
            Disposed?.Invoke(this, new SessionManipulationEventArgs(this));
        }
    }

    /// <summary>A session that always collects changes until CommitChanges.</summary>
    public partial class UnitOfWork : Session
    {
        public UnitOfWork() : base() { }
        public UnitOfWork(IDataLayer layer, params IDisposable[] disposeOnDisconnect) : base(layer, disposeOnDisconnect) { }
        public UnitOfWork(XPDictionary dictionary) : base(XpoDefault.GetDataLayer(dictionary, new InMemoryDataStore())) { }

        public override bool InTransaction => true;

        public virtual void CommitChanges() => CommitTransactionCore();
        public virtual Task CommitChangesAsync(CancellationToken cancellationToken = default) { CommitChanges(); return Task.CompletedTask; }
    }

    /// <summary>A unit of work whose commit goes into its parent session.</summary>
    public partial class NestedUnitOfWork : UnitOfWork
    {
        public NestedUnitOfWork(Session parent) : base(parent.DataLayer) { Parent = parent; }
        public Session Parent { get; }

        // TODO(issue 3): keep nested copies and pass changes to the parent instead of the store.
        public T GetNestedObject<T>(T obj) => obj;
        public object GetNestedObject(object obj) => obj;
        public T GetParentObject<T>(T obj) => obj;
        public object GetParentObject(object obj) => obj;
    }
}

namespace DevExpress.Xpo.Helpers
{
    /// <summary>Anything that can tell which session it belongs to.</summary>
    public partial interface ISessionProvider
    {
        Session Session { get; }
    }
}
