// Stand-in for DevExpress XPO data stores (DevExpress.Xpo.DB, DevExpress.Xpo.DB.Exceptions): an in-process object store and the provider registry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.Xpo.DB
{
    public enum AutoCreateOption { DatabaseAndSchema, SchemaOnly, None, SchemaAlreadyExists }

    public enum SortingDirection { Ascending, Descending }

    /// <summary>Where persistent objects are kept.</summary>
    public partial interface IDataStore
    {
        AutoCreateOption AutoCreateOption { get; }
    }

    public delegate IDataStore DataStoreCreationFromStringDelegate(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect);

    /// <summary>Base of data stores; keeps the registry of providers selected by the XpoProvider connection string key.</summary>
    public abstract partial class DataStoreBase : IDataStore
    {
        public const string XpoProviderTypeParameterName = "XpoProvider";
        static readonly Dictionary<string, DataStoreCreationFromStringDelegate> providers =
            new Dictionary<string, DataStoreCreationFromStringDelegate>(StringComparer.OrdinalIgnoreCase);

        protected DataStoreBase(AutoCreateOption autoCreateOption) { AutoCreateOption = autoCreateOption; }

        public AutoCreateOption AutoCreateOption { get; }

        public static void RegisterDataStoreProvider(string providerKey, DataStoreCreationFromStringDelegate createFromStringDelegate)
        {
            lock (providers) providers[providerKey] = createFromStringDelegate;
        }

        public static string[] Providers { get { lock (providers) return providers.Keys.ToArray(); } }

        /// <summary>Creates a store through the registered provider named by the XpoProvider key, if any.</summary>
        public static IDataStore QueryDataStore(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            objectsToDisposeOnDisconnect = new IDisposable[0];
            var key = GetConnectionStringPart(connectionString, XpoProviderTypeParameterName);
            DataStoreCreationFromStringDelegate factory = null;
            if (key != null) lock (providers) providers.TryGetValue(key, out factory);
            return factory?.Invoke(connectionString, autoCreateOption, out objectsToDisposeOnDisconnect);
        }

        internal static string GetConnectionStringPart(string connectionString, string partName)
        {
            foreach (var part in (connectionString ?? "").Split(';'))
            {
                var eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals(partName, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim();
            }
            return null;
        }
    }

    /// <summary>Base of the SQL database providers: holds the ADO.NET connection.</summary>
    public abstract partial class ConnectionProviderSql : DataStoreBase, IDisposable
    {
        protected ConnectionProviderSql(System.Data.IDbConnection connection, AutoCreateOption autoCreateOption) : base(autoCreateOption)
        {
            Connection = connection;
        }

        public System.Data.IDbConnection Connection { get; }
        public virtual string ConnectionString => Connection?.ConnectionString;

        // TODO(issue 3): SQL generation and execution; sessions keep objects in memory meanwhile.
        public virtual void Dispose() => Connection?.Dispose();
    }

    /// <summary>PostgreSQL provider (registered under the XpoProvider key "Postgres").</summary>
    public partial class PostgreSqlConnectionProvider : ConnectionProviderSql
    {
        public const string XpoProviderTypeString = "Postgres";

        public PostgreSqlConnectionProvider(System.Data.IDbConnection connection, AutoCreateOption autoCreateOption) : base(connection, autoCreateOption) { }

        public static string GetConnectionString(string server, string userId, string password, string database)
            => $"{XpoProviderTypeParameterName}={XpoProviderTypeString};Server={server};User ID={userId};Password={password};Database={database};Encoding=UNICODE";

        public static string GetConnectionString(string server, int port, string userId, string password, string database)
            => $"{XpoProviderTypeParameterName}={XpoProviderTypeString};Server={server};Port={port};User ID={userId};Password={password};Database={database};Encoding=UNICODE";
    }

    /// <summary>
    /// Objects kept in process memory. Every data layer opened on the same connection string shares one store.
    /// TODO(issue 3): keep values per session (today sessions share the object instances) and honour a real database provider.
    /// </summary>
    public partial class InMemoryDataStore : DataStoreBase
    {
        static readonly Dictionary<string, InMemoryDataStore> shared = new Dictionary<string, InMemoryDataStore>();
        readonly List<object> objects = new List<object>();
        readonly HashSet<object> index = new HashSet<object>(ReferenceEqualityComparer.Instance);
        int lastIntKey;

        public InMemoryDataStore() : this(AutoCreateOption.DatabaseAndSchema) { }
        public InMemoryDataStore(AutoCreateOption autoCreateOption) : base(autoCreateOption) { }

        /// <summary>The store for a connection string; the same instance for the same string in this process.</summary>
        public static InMemoryDataStore GetShared(string connectionString, AutoCreateOption autoCreateOption)
        {
            lock (shared)
            {
                var key = connectionString ?? "";
                if (!shared.TryGetValue(key, out var store))
                {
                    store = new InMemoryDataStore(autoCreateOption) { ConnectionString = key };
                    shared[key] = store;
                }
                return store;
            }
        }

        public string ConnectionString { get; private set; }

        internal object SyncRoot => objects;

        internal bool Contains(object obj) { lock (objects) return index.Contains(obj); }

        internal void Store(object obj)
        {
            lock (objects)
                if (index.Add(obj)) objects.Add(obj);
        }

        internal void Remove(object obj)
        {
            lock (objects)
                if (index.Remove(obj)) objects.Remove(obj);
        }

        internal int NextIntKey() { lock (objects) return ++lastIntKey; }

        internal void NoteIntKey(int key) { lock (objects) if (key > lastIntKey) lastIntKey = key; }

        /// <summary>A snapshot of the stored objects of a type (and its descendants).</summary>
        internal List<object> Snapshot(Type type)
        {
            lock (objects) return objects.Where(type.IsInstanceOfType).ToList();
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}

namespace DevExpress.Xpo.DB.Exceptions
{
    /// <summary>Another session changed or deleted the object since it was loaded.</summary>
    public partial class LockingException : Exception
    {
        public LockingException() : base("Cannot persist the object. It was modified or deleted (purged) by another application.") { }
        public LockingException(string message) : base(message) { }
        public LockingException(string message, Exception innerException) : base(message, innerException) { }
    }

    public partial class SqlExecutionErrorException : Exception
    {
        public SqlExecutionErrorException(string sql, string parameters, Exception innerException)
            : base($"Executing Sql '{sql}' with parameters '{parameters}' exception '{innerException?.Message}'", innerException)
        { Sql = sql; Parameters = parameters; }
        public string Sql { get; }
        public string Parameters { get; }
    }
}
