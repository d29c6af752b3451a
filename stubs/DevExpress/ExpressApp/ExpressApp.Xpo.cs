// Stand-in for DevExpress XAF's XPO integration (DevExpress.ExpressApp.Xpo): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.DC;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace DevExpress.ExpressApp.Xpo
{
    public enum XPInstantFeedbackSourceMappingMode { AllProperties, RequiredProperties }

    /// <summary>On a class: names a property whose value is computed from the persistent alias expression held by another (static string) property.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public partial class CalculatedPersistentAliasAttribute : Attribute
    {
        public CalculatedPersistentAliasAttribute(string propertyName, string aliasExpressionPropertyName)
        {
            PropertyName = propertyName; AliasExpressionPropertyName = aliasExpressionPropertyName;
        }
        public string PropertyName { get; }
        public string AliasExpressionPropertyName { get; }
    }

    /// <summary>Applies CalculatedPersistentAlias attributes to the types info.</summary>
    public static partial class CalculatedPersistentAliasHelper
    {
        public static void CustomizeTypesInfo(ITypesInfo typesInfo)
        {
            // Left out by the stand-in: register the alias expressions as persistent aliases of the members (needs the XPO dictionary).
        }
    }

    /// <summary>Object space over an XPO UnitOfWork.</summary>
    public partial class XPObjectSpace : CompositeObjectSpace
    {
        private static readonly ConditionalWeakTable<object, XPObjectSpace> objectOwners = new ConditionalWeakTable<object, XPObjectSpace>();
        private static readonly ConditionalWeakTable<Session, XPObjectSpace> sessionOwners = new ConditionalWeakTable<Session, XPObjectSpace>();
        private UnitOfWork session;

        public XPObjectSpace(ITypesInfo typesInfo, Func<UnitOfWork> createUnitOfWork) : this(typesInfo, createUnitOfWork()) { }
        public XPObjectSpace(ITypesInfo typesInfo, UnitOfWork unitOfWork) : base(typesInfo)
        {
            SetSession(unitOfWork);
        }

        public Session Session => session;
        public UnitOfWork UnitOfWork => session;
        public XPInstantFeedbackSourceMappingMode InstantFeedbackMappingMode { get; set; }

        private void SetSession(UnitOfWork newSession)
        {
            session = newSession;
            if (session != null) { sessionOwners.Remove(session); sessionOwners.Add(session, this); }
        }

        /// <summary>The object space an object was loaded or created in (by the object itself or its Session).</summary>
        public static IObjectSpace FindObjectSpaceByObject(object obj)
        {
            if (obj == null) return null;
            if (objectOwners.TryGetValue(obj, out var os) && !os.IsDisposed) return os;
            var s = obj.GetType().GetProperty("Session")?.GetValue(obj) as Session;
            if (s != null && sessionOwners.TryGetValue(s, out os) && !os.IsDisposed) return os;
            return null;
        }
        private object Track(object obj)
        {
            if (obj != null && !(obj is string) && !obj.GetType().IsValueType)
            {
                objectOwners.Remove(obj);
                objectOwners.Add(obj, this);
            }
            return obj;
        }

        protected override object CreateObjectCore(Type type)
        {
            var ctor = type.GetConstructor(new[] { typeof(Session) });
            var obj = ctor != null ? ctor.Invoke(new object[] { session }) : Activator.CreateInstance(type);
            return Track(obj);
        }
        protected override IList GetObjectsCore(Type type, CriteriaOperator criteria, bool inTransaction)
        {
            var other = FindAdditionalObjectSpace(type);
            if (other != null && !IsPersistentType(type)) return other.GetObjects(type, criteria, inTransaction);
            // The inTransaction argument is ignored here and in FindObject below, so these queries
            // read only through the session. In XAF, passing true also takes in objects created,
            // changed or deleted in the object space but not yet committed.
            var result = session.GetObjects(session.GetClassInfo(type), criteria, null, 0, false, false);
            var list = new List<object>();
            foreach (var o in result) { Track(o); RaiseLoaded(o); list.Add(o); }
            return list;
        }
        protected override object GetObjectByKeyCore(Type type, object key)
        {
            var other = FindAdditionalObjectSpace(type);
            if (other != null && !IsPersistentType(type)) return other.GetObjectByKey(type, key);
            var obj = session.GetObjectByKey(type, key);
            if (obj != null) RaiseLoaded(obj);
            return Track(obj);
        }
        public override object FindObject(Type type, CriteriaOperator criteria, bool inTransaction)
        {
            var other = FindAdditionalObjectSpace(type);
            if (other != null && !IsPersistentType(type)) return other.FindObject(type, criteria, inTransaction);
            var obj = session.FindObject(type, criteria);
            if (obj != null) RaiseLoaded(obj);
            return Track(obj);
        }
        /// <summary>
        /// The inTransaction argument is ignored, and the query always comes straight from the
        /// session. XAF's object space uses this argument to take uncommitted changes into the
        /// query.
        /// </summary>
        public override IQueryable<T> GetObjectsQuery<T>(bool inTransaction = false) => session.Query<T>();
        public override object GetObject(object obj)
        {
            if (obj == null) return null;
            if (FindObjectSpaceByObject(obj) == this) return obj;
            if (!IsPersistentType(obj.GetType()))
            {
                var other = FindAdditionalObjectSpace(obj.GetType());
                return other != null ? other.GetObject(obj) : obj;
            }
            var key = FindObjectSpaceByObject(obj) is XPObjectSpace src ? src.Session.GetKeyValue(obj) : session.GetKeyValue(obj);
            return key == null ? obj : GetObjectByKey(obj.GetType(), key);
        }
        protected override bool IsKnownObject(object obj) => FindObjectSpaceByObject(obj) == this || base.IsKnownObject(obj);

        public override object GetKeyValue(object obj) => obj == null ? null : session.GetKeyValue(obj);
        public override string GetKeyPropertyName(Type objectType) => TypesInfo?.FindTypeInfo(objectType)?.KeyMember?.Name;
        public override bool IsNewObject(object obj) => base.IsNewObject(obj) || (obj != null && session.IsNewObject(obj));
        public override bool IsKnownType(Type type) => IsPersistentType(type) || AdditionalObjectSpaces.Any(o => o.IsKnownType(type));
        private bool IsPersistentType(Type type) => type != null && TypesInfo?.FindTypeInfo(type)?.IsPersistent == true;

        protected override void CommitChangesCore(IList<object> toSave, IList<object> toDelete)
        {
            foreach (var o in toDelete) session.Delete(o);
            foreach (var o in toSave) if (IsPersistentType(o.GetType())) session.Save(o);
            session.CommitChanges();
        }
        /// <summary>Drops the changes and reads the loaded objects' stored values again (Rollback and Refresh).</summary>
        protected override void RollbackCore()
        {
            session.RollbackTransaction();
            session.ReloadObjects();
        }
        protected override object ReloadObjectCore(object obj)
        {
            if (obj != null && IsPersistentType(obj.GetType())) session.Reload(obj);
            return obj;
        }
        public override IList CreateDataView(Type objectType, string expressions, CriteriaOperator criteria, IList<SortProperty> sorting)
        {
            var names = (expressions ?? string.Empty).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            return GetObjects(objectType, criteria).Cast<object>().Select(o => (object)new XpoDataViewRecord(o, GetKeyValue(o), names)).ToList();
        }
        public override void Dispose()
        {
            base.Dispose();
            session?.Dispose();
        }
    }

    /// <summary>A row of an XPO data view (a type of its own, not an ObjectRecord): the object's key and the requested values.</summary>
    public partial class XpoDataViewRecord
    {
        private readonly ObjectRecord record;
        public XpoDataViewRecord(object obj, object key, IEnumerable<string> memberNames) { record = new ObjectRecord(obj, key, memberNames); }
        public Type ObjectType => record.ObjectType;
        public object ObjectKeyValue => record.ObjectKeyValue;
        public object this[string name] => record[name];
        public bool ContainsMember(string name) => record.ContainsMember(name);
    }

    /// <summary>Creates XPObjectSpaces over one data layer (created on first use).</summary>
    public partial class XPObjectSpaceProvider : IObjectSpaceProvider, INonsecuredObjectSpaceProvider
    {
        private IDataLayer dataLayer;

        public XPObjectSpaceProvider(string connectionString, IDbConnection connection) : this(connectionString, connection, false) { }
        public XPObjectSpaceProvider(string connectionString, IDbConnection connection, bool threadSafe)
        {
            ConnectionString = connectionString;
            Connection = connection;
            // The threadSafe flag and the connection are stored but never used: DataLayer is
            // always built from ConnectionString by XpoDefault.GetDataLayer. XAF builds a
            // thread-safe data layer when threadSafe is true.
            ThreadSafe = threadSafe;
            TypesInfo = XafTypesInfo.Instance;
        }
        public XPObjectSpaceProvider(IDataLayer dataLayer)
        {
            this.dataLayer = dataLayer;
            TypesInfo = XafTypesInfo.Instance;
        }

        public string ConnectionString { get; set; }
        public IDbConnection Connection { get; }
        public bool ThreadSafe { get; set; }
        public ITypesInfo TypesInfo { get; }
        public Type ModuleInfoType => typeof(DevExpress.ExpressApp.Updating.ModuleInfo);
        public XPInstantFeedbackSourceMappingMode InstantFeedbackMappingMode { get; set; }
        public IDataLayer DataLayer => dataLayer ?? (dataLayer = XpoDefault.GetDataLayer(ConnectionString, AutoCreateOption.DatabaseAndSchema));

        public virtual IObjectSpace CreateObjectSpace() => CreateNonsecuredObjectSpace();
        public IObjectSpace CreateNonsecuredObjectSpace()
        {
            var os = new XPObjectSpace(TypesInfo, () => new UnitOfWork(DataLayer)) { InstantFeedbackMappingMode = InstantFeedbackMappingMode };
            return os;
        }
        /// <summary>
        /// The allowUpdateSchema argument is ignored, and this gives the same plain object space as
        /// CreateNonsecuredObjectSpace. In XAF the argument decides whether the updating object
        /// space may change the database schema.
        /// </summary>
        public IObjectSpace CreateUpdatingObjectSpace(bool allowUpdateSchema) => CreateNonsecuredObjectSpace();
        public void UpdateSchema()
        {
            using (var uow = new UnitOfWork(DataLayer)) uow.UpdateSchema();
        }
        public bool IsCompatibleWith(Type objectType) => objectType != null && TypesInfo?.FindTypeInfo(objectType)?.IsPersistent == true;
        public void Dispose()
        {
            (dataLayer as IDisposable)?.Dispose();
            dataLayer = null;
        }
    }
}
