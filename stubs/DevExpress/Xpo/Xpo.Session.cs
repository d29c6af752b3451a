// Stand-in for DevExpress XPO sessions (DevExpress.Xpo: Session, UnitOfWork, event args): tracks new/changed/deleted objects and commits them to the data layer's store.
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
using DevExpress.Xpo.Metadata.Helpers;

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
    /// Loads and saves persistent objects through a data layer. Each session holds its own instance of every stored
    /// object it reads (one per key), made from the row its store keeps; a commit writes the changed members back.
    /// Outside a transaction Save/Delete act at once; inside one (BeginTransaction, or any UnitOfWork) they are
    /// collected and written by CommitTransaction.
    /// </summary>
    public partial class Session : IDisposable, Helpers.ISessionProvider
    {
        readonly List<object> objectsToSave = new List<object>();
        readonly List<object> objectsToDelete = new List<object>();
        // This session's stored objects by key, and the row each was loaded from or last saved as.
        readonly Dictionary<object, List<object>> objectsByKey = new Dictionary<object, List<object>>();
        readonly Dictionary<object, Dictionary<string, object>> loadedRows = new Dictionary<object, Dictionary<string, object>>(ReferenceComparer.Instance);
        // Many-to-many links added or removed since the last commit: collection member, owner, item, added.
        readonly List<Tuple<XPMemberInfo, object, object, bool>> linkChanges = new List<Tuple<XPMemberInfo, object, object, bool>>();
        readonly IDisposable[] disposeOnDisconnect;
        bool explicitTransaction;
        int loading;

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
        public bool IsObjectsLoading => loading > 0;
        public bool IsObjectsSaving { get; protected set; }
        public virtual bool InTransaction => explicitTransaction;

        internal DataStoreBase Store => (DataStoreBase)DataLayer.ConnectionProvider;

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
            if (IsObjectsLoading) return;
            if (!objectsToSave.Contains(theObject)) objectsToSave.Add(theObject);
            ObjectConstructing?.Invoke(this, new ObjectManipulationEventArgs(this, theObject));
        }

        internal void RaiseObjectChanged(object theObject, ObjectChangeEventArgs e)
        {
            if (IsObjectsLoading) return;
            if (!objectsToSave.Contains(theObject) && !(theObject is PersistentBase pb && pb.IsDeleted))
                objectsToSave.Add(theObject);
            ObjectChanged?.Invoke(theObject, e);
        }

        /// <summary>True for an object that was not loaded from the store or saved to it (asks the object's own session).</summary>
        public bool IsNewObject(object theObject)
            => theObject != null && (theObject is PersistentBase pb && pb.Session != this ? pb.Session.IsNewObject(theObject) : !loadedRows.ContainsKey(theObject));
        public bool IsObjectToSave(object theObject) => objectsToSave.Contains(theObject);
        /// <summary>
        /// includeParent is ignored here and in the other includeParent overloads below, so only
        /// this session's own lists are checked; in XPO, passing true also takes in the pending
        /// objects of a nested unit of work's parent session.
        /// </summary>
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
            return LoadObjects(type, null, null)
                .Where(o => selectDeleted || !(o is PersistentBase pb && pb.IsDeleted))
                .Where(o => CriteriaOperator.Fit(criteria, o));
        }

        /// <summary>This session's instances of the stored objects of a type and its descendants: all, or those whose column holds the value.</summary>
        internal List<object> LoadObjects(Type type, string column, object value)
        {
            var result = new List<object>();
            foreach (var ci in Store.GetObjectTypes().Where(type.IsAssignableFrom).Select(GetClassInfo))
                foreach (var row in Store.SelectRows(ci.Table, column, value))
                    result.Add(Materialize(ci, row));
            return result;
        }

        /// <summary>The objects whose reference <paramref name="back"/> points to the owner, or those a many-to-many <paramref name="member"/> links to it.</summary>
        internal List<object> LoadAssociated(XPMemberInfo member, XPMemberInfo back, object owner)
        {
            if (IsNewObject(owner)) return new List<object>();
            var key = GetKeyValue(owner);
            if (!back.IsCollection) return LoadObjects(member.CollectionElementType.ClassType, back.MappingField, key);
            return Store.SelectRows(LinkTable(member), back.Name, key)
                .Select(row => GetObjectByKey(member.CollectionElementType, FromStorage(member.CollectionElementType.KeyProperty, row[member.Name])))
                .Where(o => o != null).ToList();
        }

        object Materialize(XPClassInfo ci, Dictionary<string, object> row)
        {
            var key = FromStorage(ci.KeyProperty, row[ci.KeyProperty.MappingField]);
            var obj = FindLoaded(ci.ClassType, key);
            if (obj != null)
            {
                // An object this session did not change takes what other sessions committed since it was loaded.
                if (!objectsToSave.Contains(obj) && !objectsToDelete.Contains(obj) && loadedRows.TryGetValue(obj, out var old)
                    && (old.Count != row.Count || old.Any(p => !row.TryGetValue(p.Key, out var v) || !StoredEquals(p.Value, v))))
                    ApplyRow(ci, obj, row);
                return obj;
            }
            loading++;
            try
            {
                obj = ci.CreateNewObject(this);
                AddToIdentityMap(obj, key);
                ApplyRow(ci, obj, row);
                (obj as PersistentBase)?.DoLoaded();
            }
            finally { loading--; }
            return obj;
        }

        /// <summary>Sets the object's persistent members from a stored row (references are loaded by key).</summary>
        void ApplyRow(XPClassInfo ci, object obj, Dictionary<string, object> row)
        {
            loadedRows[obj] = row;
            loading++;
            try
            {
                foreach (var m in ci.PersistentProperties)
                    if (!m.IsReadOnly && row.TryGetValue(m.MappingField, out var v)) m.SetValue(obj, FromStorage(m, v));
            }
            finally { loading--; }
            (obj as PersistentBase)?.ClearModified();
        }

        object FindLoaded(Type type, object key)
            => key != null && objectsByKey.TryGetValue(key, out var list) ? list.FirstOrDefault(type.IsInstanceOfType) : null;

        void AddToIdentityMap(object obj, object key)
        {
            if (key == null) return;
            if (!objectsByKey.TryGetValue(key, out var list)) objectsByKey[key] = list = new List<object>();
            if (!list.Contains(obj)) list.Add(obj);
        }

        /// <summary>The value kept in the store for a member value: a reference's key, an enum's number, a converter's value.</summary>
        internal object ToStorage(XPMemberInfo m, object value)
        {
            if (value == null) return null;
            if (m.ReferenceType != null) return GetKeyValue(value);
            if (m.Converter != null) return m.Converter.ConvertToStorageType(value);
            var type = Nullable.GetUnderlyingType(m.MemberType) ?? m.MemberType;
            if (type.IsEnum) return Convert.ChangeType(value, Enum.GetUnderlyingType(type));
            return type == typeof(char) ? value.ToString() : value;
        }

        object FromStorage(XPMemberInfo m, object value)
        {
            if (value == null || value is DBNull) return null;
            if (m.ReferenceType != null) return GetObjectByKey(m.ReferenceType, FromStorage(m.ReferenceType.KeyProperty, value));
            if (m.Converter != null) return m.Converter.ConvertFromStorageType(value);
            var type = Nullable.GetUnderlyingType(m.MemberType) ?? m.MemberType;
            if (type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return Enum.ToObject(type, value);
            if (type == typeof(char)) return ((string)value).FirstOrDefault();
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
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
        /// <summary>
        /// alwaysGetFromDb is ignored in this stub, so an instance this session already holds is
        /// returned as it is; in XPO, passing true reads the object from the database again.
        /// </summary>
        public T GetObjectByKey<T>(object id, bool alwaysGetFromDb) => GetObjectByKey<T>(id);
        public object GetObjectByKey(Type classType, object id) => GetObjectByKey(GetClassInfo(classType), id);
        public object GetObjectByKey(XPClassInfo classInfo, object id)
        {
            var key = classInfo.KeyProperty;
            if (id == null || key == null) return null;
            return FindLoaded(classInfo.ClassType, id)
                ?? LoadObjects(classInfo.ClassType, key.MappingField, ToStorage(key, id)).FirstOrDefault()
                ?? objectsToSave.FirstOrDefault(o => classInfo.ClassType.IsInstanceOfType(o) && Equals(key.GetValue(o), id));
        }

        /// <summary>
        /// These async overloads run the synchronous call at once on the calling thread and return
        /// a finished task, ignoring the cancellation token; XPO's async methods do the work
        /// asynchronously and honour cancellation.
        /// </summary>
        public Task<T> GetObjectByKeyAsync<T>(object id, CancellationToken cancellationToken = default) => Task.FromResult(GetObjectByKey<T>(id));
        public Task<object> GetObjectByKeyAsync(Type classType, object id, CancellationToken cancellationToken = default) => Task.FromResult(GetObjectByKey(classType, id));
        public Task<T> FindObjectAsync<T>(CriteriaOperator criteria, CancellationToken cancellationToken = default) => Task.FromResult(FindObject<T>(criteria));

        public object GetLoadedObjectByKey(XPClassInfo classInfo, object id) => FindLoaded(classInfo.ClassType, id);

        /// <summary>Reads an object's stored values again; its unsaved changes are dropped (a new object stays as it is).</summary>
        public object Reload(object theObject) => Reload(theObject, false);
        /// <summary>
        /// forceAggregatesReload is ignored in this stub, so only the object's own row is read
        /// again; in XPO, passing true also reloads the aggregated objects it owns.
        /// </summary>
        public object Reload(object theObject, bool forceAggregatesReload)
        {
            if (theObject == null || !loadedRows.ContainsKey(theObject)) return theObject;
            var ci = GetClassInfo(theObject);
            var row = Store.SelectRows(ci.Table, ci.KeyProperty.MappingField, ToStorage(ci.KeyProperty, GetKeyValue(theObject))).FirstOrDefault();
            if (row != null) ApplyRow(ci, theObject, row);
            objectsToSave.Remove(theObject);
            (theObject as PersistentBase)?.ResetCollections();
            return theObject;
        }

        /// <summary>Reads the stored values of every object this session loaded again.</summary>
        internal void ReloadObjects()
        {
            foreach (var o in loadedRows.Keys.ToList()) Reload(o);
        }

        public void UpdateSchema(params Type[] types) => UpdateSchema(false, types);
        /// <summary>Creates the tables and columns of the classes where the store lacks them.</summary>
        public void UpdateSchema(bool dontCreateIfFirstTableNotExist, params Type[] types)
            => Store.UpdateSchema((types ?? new Type[0]).Select(GetClassInfo).Where(c => c.IsStored).Select(c => c.Table).ToArray());
        public void UpdateSchema() => Store.UpdateSchema(Dictionary.Classes.Cast<XPClassInfo>().Where(c => c.IsStored).Select(c => c.Table).ToArray());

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

        /// <summary>Notes a link added to or removed from a many-to-many collection; the commit writes it.</summary>
        internal void NoteLinkChange(XPMemberInfo member, object owner, object item, bool added)
            => linkChanges.Add(Tuple.Create(member, owner, item, added));

        /// <summary>The table of a many-to-many association: one column per end, named after the collection that holds the other end.</summary>
        static DBTable LinkTable(XPMemberInfo member)
        {
            var back = member.GetAssociatedMember();
            var table = new DBTable(((AssociationAttribute)member.FindAttributeInfo(typeof(AssociationAttribute))).Name);
            table.Columns.Add(new DBColumn(member.Name, 0) { StorageType = member.CollectionElementType.KeyProperty.StorageType });
            table.Columns.Add(new DBColumn(back.Name, 0) { StorageType = back.CollectionElementType.KeyProperty.StorageType });
            return table;
        }

        public void PurgeDeletedObjects()
        {
            var changes = new List<RowChange>();
            foreach (var ci in Store.GetObjectTypes().Select(GetClassInfo).Where(c => c.IsGCRecordObject))
                foreach (var row in Store.SelectRows(ci.Table, null, null).Where(r => r.TryGetValue(ServiceField.GCRecordFieldName, out var g) && g != null))
                    changes.Add(new RowChange(ci.Table, RowChangeKind.Delete, null, KeyWhere(ci, row[ci.KeyProperty.MappingField])));
            Store.ModifyRows(changes);
        }

        public void BeginTransaction() => explicitTransaction = true;

        public void CommitTransaction()
        {
            CommitTransactionCore();
            explicitTransaction = false;
        }

        /// <summary>
        /// CommitTransaction runs synchronously and the token is ignored; XPO commits
        /// asynchronously and can be cancelled.
        /// </summary>
        public Task CommitTransactionAsync(CancellationToken cancellationToken = default) { CommitTransaction(); return Task.CompletedTask; }

        /// <summary>Drops new objects and pending deletions and reads the changed objects' stored values again.</summary>
        public void RollbackTransaction()
        {
            BeforeRollbackTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
            var changed = objectsToSave.Concat(objectsToDelete).Where(loadedRows.ContainsKey).ToList();
            foreach (var o in objectsToDelete.OfType<PersistentBase>()) o.CancelDelete();
            objectsToSave.Clear();
            objectsToDelete.Clear();
            linkChanges.Clear();
            foreach (var o in changed) Reload(o);
            foreach (var o in loadedRows.Keys.OfType<PersistentBase>().ToList()) o.ResetCollections();
            explicitTransaction = false;
            AfterRollbackTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
        }

        /// <summary>Runs OnSaving/OnDeleting, then writes every pending object to the store.</summary>
        protected void CommitTransactionCore()
        {
            BeforeCommitTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
            List<object> saved, deleting;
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
                deleting = objectsToDelete.ToList();
                foreach (var o in deleting)
                {
                    ObjectDeleting?.Invoke(this, new ObjectManipulationEventArgs(this, o));
                }
                saved = objectsToSave.Where(o => !objectsToDelete.Contains(o)).ToList();
                WriteToStore(saved, deleting);
                objectsToSave.Clear();
                objectsToDelete.Clear();
                linkChanges.Clear();
            }
            finally
            {
                IsObjectsSaving = false;
            }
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
            AfterCommitTransaction?.Invoke(this, new SessionManipulationEventArgs(this));
        }

        /// <summary>
        /// Inserts the new objects, updates the changed members of loaded ones (references by key) and deletes or marks
        /// deleted the removed ones, in one write. An object with an optimistic lock field is written only where the
        /// store still holds the lock value it was loaded with, else LockingException and nothing is written.
        /// </summary>
        void WriteToStore(List<object> saved, List<object> deleting)
        {
            var store = Store;
            foreach (var o in deleting.Where(o => GetClassInfo(o).IsGCRecordObject && loadedRows.ContainsKey(o)))
                ((PersistentBase)o).SetServiceField(ServiceField.GCRecordFieldName, new Random().Next(1, int.MaxValue));
            var written = saved.Concat(deleting.Where(o => GetClassInfo(o).IsGCRecordObject)).Where(o => GetClassInfo(o).IsStored).ToList();
            foreach (var o in written) AssignKey(store, GetClassInfo(o), o);
            var changes = new List<RowChange>();
            var newRows = new Dictionary<object, Dictionary<string, object>>(ReferenceComparer.Instance);
            foreach (var o in written)
            {
                var ci = GetClassInfo(o);
                var row = ci.PersistentProperties.GroupBy(m => m.MappingField).ToDictionary(g => g.Key, g => ToStorage(g.First(), g.First().GetValue(o)));
                var lockField = ci.HasOptimisticLocking && LockingOption != LockingOption.None ? ServiceField.OptimisticLockFieldName : null;
                store.UpdateSchema(new[] { ci.Table });
                if (!loadedRows.TryGetValue(o, out var old))
                {
                    if (lockField != null) row[lockField] = 0;
                    changes.Add(new RowChange(ci.Table, RowChangeKind.Insert, row, null));
                }
                else
                {
                    var diff = row.Where(p => p.Key != lockField && !StoredEquals(p.Value, old.TryGetValue(p.Key, out var v) ? v : null)).ToDictionary(p => p.Key, p => p.Value);
                    if (diff.Count == 0) continue;
                    var where = KeyWhere(ci, row[ci.KeyProperty.MappingField]);
                    if (lockField != null)
                    {
                        where[lockField] = old.TryGetValue(lockField, out var l) ? l : null;
                        row[lockField] = diff[lockField] = (l as int? ?? 0) + 1;
                    }
                    changes.Add(new RowChange(ci.Table, RowChangeKind.Update, diff, where));
                }
                newRows[o] = row;
            }
            foreach (var o in deleting.Where(o => !GetClassInfo(o).IsGCRecordObject && loadedRows.ContainsKey(o)))
            {
                var ci = GetClassInfo(o);
                var where = KeyWhere(ci, ToStorage(ci.KeyProperty, GetKeyValue(o)));
                if (ci.HasOptimisticLocking && LockingOption != LockingOption.None)
                    where[ServiceField.OptimisticLockFieldName] = loadedRows[o].TryGetValue(ServiceField.OptimisticLockFieldName, out var l) ? l : null;
                changes.Add(new RowChange(ci.Table, RowChangeKind.Delete, null, where));
            }
            foreach (var link in linkChanges)
            {
                var table = LinkTable(link.Item1);
                store.UpdateSchema(new[] { table });
                var back = link.Item1.GetAssociatedMember();
                var values = new Dictionary<string, object> { [back.Name] = GetKeyValue(link.Item2), [link.Item1.Name] = GetKeyValue(link.Item3) };
                changes.Add(new RowChange(table, link.Item4 ? RowChangeKind.Insert : RowChangeKind.Delete, link.Item4 ? values : null, link.Item4 ? null : values) { Checked = false });
            }
            store.ModifyRows(changes);
            foreach (var pair in newRows)
            {
                loadedRows[pair.Key] = pair.Value;
                AddToIdentityMap(pair.Key, GetKeyValue(pair.Key));
                if (pair.Value.TryGetValue(ServiceField.OptimisticLockFieldName, out var l) && pair.Key is PersistentBase pb)
                    pb.SetServiceField(ServiceField.OptimisticLockFieldName, (int?)l);
            }
            foreach (var o in deleting.Where(o => !GetClassInfo(o).IsGCRecordObject))
            {
                loadedRows.Remove(o);
                var key = GetKeyValue(o);
                if (key != null && objectsByKey.TryGetValue(key, out var list)) list.Remove(o);
            }
        }

        static Dictionary<string, object> KeyWhere(XPClassInfo ci, object key) => new Dictionary<string, object> { [ci.KeyProperty.MappingField] = key };

        static bool StoredEquals(object a, object b) => a is byte[] x && b is byte[] y ? x.SequenceEqual(y) : Equals(a, b);

        void AssignKey(DataStoreBase store, XPClassInfo ci, object o)
        {
            var key = ci.KeyProperty;
            if (key == null || loadedRows.ContainsKey(o)) return;
            var value = key.GetValue(o);
            if (key.MemberType == typeof(int))
            {
                if ((int)value <= 0 && key.IsAutoGenerate) key.SetValue(o, store.NextIntKey());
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

    /// <summary>Compares objects by reference (persistent classes may override Equals).</summary>
    sealed class ReferenceComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceComparer Instance = new ReferenceComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>A session that always collects changes until CommitChanges.</summary>
    public partial class UnitOfWork : Session
    {
        public UnitOfWork() : base() { }
        public UnitOfWork(IDataLayer layer, params IDisposable[] disposeOnDisconnect) : base(layer, disposeOnDisconnect) { }
        public UnitOfWork(XPDictionary dictionary) : base(XpoDefault.GetDataLayer(dictionary, new InMemoryDataStore())) { }

        public override bool InTransaction => true;

        public virtual void CommitChanges() => CommitTransactionCore();
        /// <summary>
        /// The work runs synchronously and the token is ignored; XPO's CommitChangesAsync commits
        /// asynchronously and can be cancelled.
        /// </summary>
        public virtual Task CommitChangesAsync(CancellationToken cancellationToken = default) { CommitChanges(); return Task.CompletedTask; }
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
