// Stand-in for DevExpress XPO data layers and defaults (DevExpress.Xpo: IDataLayer, SimpleDataLayer, ThreadSafeDataLayer, XpoDefault).
using System;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    public enum LockingOption { None, Optimistic }

    public enum OptimisticLockingReadBehavior
    {
        Default, Ignore, ReloadObject, Mixed, ThrowException,
        MergeCollisionIgnore, MergeCollisionThrowException, MergeCollisionReload,
        LoadLatestCommittedDisregardingConcurrentModifications
    }

    /// <summary>Connects sessions to a data store and a metadata dictionary.</summary>
    public partial interface IDataLayer : IDisposable
    {
        XPDictionary Dictionary { get; }
        IDataStore ConnectionProvider { get; }
    }

    public partial class SimpleDataLayer : IDataLayer
    {
        readonly IDisposable[] toDispose;

        public SimpleDataLayer(IDataStore provider) : this(null, provider) { }
        public SimpleDataLayer(XPDictionary dictionary, IDataStore provider) : this(dictionary, provider, null) { }
        public SimpleDataLayer(XPDictionary dictionary, IDataStore provider, IDisposable[] disposeOnDisconnect)
        {
            Dictionary = dictionary ?? new ReflectionDictionary();
            ConnectionProvider = provider ?? new InMemoryDataStore();
            toDispose = disposeOnDisconnect ?? new IDisposable[0];
        }

        public XPDictionary Dictionary { get; }
        public IDataStore ConnectionProvider { get; }

        public virtual void Dispose()
        {
            foreach (var d in toDispose) d?.Dispose();
        }
    }

    /// <summary>A data layer that several threads may use at once (the stores lock themselves).</summary>
    public partial class ThreadSafeDataLayer : SimpleDataLayer
    {
        /// <summary>
        /// Adds no synchronization of its own over SimpleDataLayer, unlike XPO's
        /// ThreadSafeDataLayer, which coordinates concurrent sessions itself; here concurrent use
        /// rests only on the store's own locking.
        /// </summary>
        public ThreadSafeDataLayer(IDataStore provider) : base(provider) { }
        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider) : base(dictionary, provider) { }
        public ThreadSafeDataLayer(XPDictionary dictionary, IDataStore provider, IDisposable[] disposeOnDisconnect) : base(dictionary, provider, disposeOnDisconnect) { }
    }

    /// <summary>Process-wide XPO defaults.</summary>
    public static partial class XpoDefault
    {
        static IDataLayer dataLayer;
        static Session session;

        public static bool TrackPropertiesModifications { get; set; }
        public static OptimisticLockingReadBehavior OptimisticLockingReadBehavior { get; set; } = OptimisticLockingReadBehavior.Default;
        public static string ConnectionString { get; set; }
        public static XPDictionary Dictionary { get; set; }

        public static IDataLayer DataLayer
        {
            get => dataLayer;
            set => dataLayer = value;
        }

        /// <summary>The session objects use when they are created without one.</summary>
        public static Session Session
        {
            get
            {
                if (session == null)
                    session = new Session(dataLayer ?? GetDataLayer(ConnectionString ?? "", AutoCreateOption.DatabaseAndSchema));
                return session;
            }
            set => session = value;
        }

        public static IDataStore GetConnectionProvider(string connectionString, AutoCreateOption autoCreateOption)
            => GetConnectionProvider(connectionString, autoCreateOption, out _);

        /// <summary>The store of the provider the connection string names (XpoProvider=...); with no connection string, the process's in-memory store.</summary>
        public static IDataStore GetConnectionProvider(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            objectsToDisposeOnDisconnect = new IDisposable[0];
            if (string.IsNullOrEmpty(connectionString)) return InMemoryDataStore.GetShared("", autoCreateOption);
            return DataStoreBase.QueryDataStore(connectionString, autoCreateOption, out objectsToDisposeOnDisconnect);
        }

        public static IDataLayer GetDataLayer(string connectionString, AutoCreateOption autoCreateOption)
            => GetDataLayer(connectionString, Dictionary ?? new ReflectionDictionary(), autoCreateOption);

        public static IDataLayer GetDataLayer(string connectionString, XPDictionary dictionary, AutoCreateOption autoCreateOption)
        {
            var provider = GetConnectionProvider(connectionString, autoCreateOption, out var toDispose);
            return new SimpleDataLayer(dictionary, provider, toDispose);
        }

        public static IDataLayer GetDataLayer(IDataStore provider) => new SimpleDataLayer(Dictionary ?? new ReflectionDictionary(), provider);
        public static IDataLayer GetDataLayer(XPDictionary dictionary, IDataStore provider) => new SimpleDataLayer(dictionary, provider);
    }
}
