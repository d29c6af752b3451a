// Stand-in for DevExpress XPO data stores (DevExpress.Xpo.DB, DevExpress.Xpo.DB.Exceptions): the provider registry, the rows a store keeps and an in-process store.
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

    /// <summary>
    /// Base of data stores; keeps the registry of providers selected by the XpoProvider connection string key. A store
    /// keeps a table of rows per persistent class (column values by name, references as keys) and the list of the
    /// classes it holds; sessions read and write those rows.
    /// </summary>
    public abstract partial class DataStoreBase : IDataStore
    {
        public const string XpoProviderTypeParameterName = "XpoProvider";
        static readonly Dictionary<string, DataStoreCreationFromStringDelegate> providers =
            new Dictionary<string, DataStoreCreationFromStringDelegate>(StringComparer.OrdinalIgnoreCase)
            {
                [InMemoryDataStore.XpoProviderTypeString] = InMemoryDataStore.CreateProviderFromString,
                [PostgreSqlConnectionProvider.XpoProviderTypeString] = PostgreSqlConnectionProvider.CreateProviderFromString,
                [MSSqlConnectionProvider.XpoProviderTypeString] = MSSqlConnectionProvider.CreateProviderFromString,
            };

        protected DataStoreBase(AutoCreateOption autoCreateOption) { AutoCreateOption = autoCreateOption; }

        public AutoCreateOption AutoCreateOption { get; }

        public static void RegisterDataStoreProvider(string providerKey, DataStoreCreationFromStringDelegate createFromStringDelegate)
        {
            lock (providers) providers[providerKey] = createFromStringDelegate;
        }

        public static string[] Providers { get { lock (providers) return providers.Keys.ToArray(); } }

        /// <summary>Creates a store through the provider the XpoProvider key names (MSSqlServer when it names none).</summary>
        public static IDataStore QueryDataStore(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            var key = GetConnectionStringPart(connectionString, XpoProviderTypeParameterName) ?? MSSqlConnectionProvider.XpoProviderTypeString;
            DataStoreCreationFromStringDelegate factory;
            lock (providers) providers.TryGetValue(key, out factory);
            if (factory == null) throw new Exceptions.CannotFindAppropriateConnectionProviderException(key);
            return factory(connectionString, autoCreateOption, out objectsToDisposeOnDisconnect);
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

        /// <summary>The persistent classes that have a table here.</summary>
        internal abstract IEnumerable<Type> GetObjectTypes();
        /// <summary>Creates the tables and columns that are missing (a class table also enters its class in the list).</summary>
        internal abstract void UpdateSchema(DBTable[] tables);
        /// <summary>Copies of the rows of a table: all, or those whose column holds the value.</summary>
        internal abstract List<Dictionary<string, object>> SelectRows(DBTable table, string column, object value);
        /// <summary>Writes all changes or none: a checked update or delete that finds no row throws LockingException.</summary>
        internal abstract void ModifyRows(IList<RowChange> changes);
        internal abstract int NextIntKey();
        /// <summary>Keeps the next generated integer key above a key given by the program.</summary>
        internal abstract void NoteIntKey(int key);

        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Type> resolvedTypes = new System.Collections.Concurrent.ConcurrentDictionary<string, Type>();

        /// <summary>A stored class name (TypeName, AssemblyName) as a type of this process; null for one it lacks.</summary>
        internal static Type ResolveType(string typeName, string assemblyName)
            => resolvedTypes.GetOrAdd(typeName + ", " + assemblyName, n => Type.GetType(n, false)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null));
    }

    internal enum RowChangeKind { Insert, Update, Delete }

    /// <summary>One row written: an insert of Values, an update of Values where the columns hold Where's values, or a delete where they do.</summary>
    internal sealed class RowChange
    {
        public RowChange(DBTable table, RowChangeKind kind, Dictionary<string, object> values, Dictionary<string, object> where)
        {
            Table = table; Kind = kind; Values = values; Where = where;
        }
        public DBTable Table { get; }
        public RowChangeKind Kind { get; }
        public Dictionary<string, object> Values { get; }
        public Dictionary<string, object> Where { get; }
        /// <summary>An update or delete that must find its row (the object's key and lock value).</summary>
        public bool Checked { get; set; } = true;
    }

    /// <summary>
    /// Rows kept in process memory (registered under the XpoProvider key "InMemoryDataStore"). Every data layer opened
    /// on the same connection string shares one store; its data is gone when the process ends.
    /// </summary>
    public partial class InMemoryDataStore : DataStoreBase
    {
        public const string XpoProviderTypeString = "InMemoryDataStore";
        static readonly Dictionary<string, InMemoryDataStore> shared = new Dictionary<string, InMemoryDataStore>();
        readonly Dictionary<string, List<Dictionary<string, object>>> tables = new Dictionary<string, List<Dictionary<string, object>>>();
        readonly HashSet<Type> types = new HashSet<Type>();
        int lastIntKey;

        public InMemoryDataStore() : this(AutoCreateOption.DatabaseAndSchema) { }
        public InMemoryDataStore(AutoCreateOption autoCreateOption) : base(autoCreateOption) { }

        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            objectsToDisposeOnDisconnect = new IDisposable[0];
            return GetShared(connectionString, autoCreateOption);
        }

        /// <summary>The store for a connection string; the same instance for the same string in this process.</summary>
        public static InMemoryDataStore GetShared(string connectionString, AutoCreateOption autoCreateOption)
        {
            lock (shared)
            {
                var key = connectionString ?? "";
                if (!shared.TryGetValue(key, out var store))
                {
                    store = new InMemoryDataStore(autoCreateOption);
                    shared[key] = store;
                }
                return store;
            }
        }

        List<Dictionary<string, object>> Rows(DBTable table)
        {
            if (!tables.TryGetValue(table.Name, out var rows)) tables[table.Name] = rows = new List<Dictionary<string, object>>();
            return rows;
        }

        static bool Matches(Dictionary<string, object> row, Dictionary<string, object> where)
            => where.All(w => Equals(row.TryGetValue(w.Key, out var v) ? v : null, w.Value));

        internal override IEnumerable<Type> GetObjectTypes() { lock (tables) return types.ToList(); }

        internal override void UpdateSchema(DBTable[] tables)
        {
            lock (this.tables)
                foreach (var t in tables)
                {
                    Rows(t);
                    if (t.ObjectType != null) types.Add(t.ObjectType);
                }
        }

        internal override List<Dictionary<string, object>> SelectRows(DBTable table, string column, object value)
        {
            lock (tables)
                return tables.TryGetValue(table.Name, out var rows)
                    ? rows.Where(r => column == null || Equals(r.TryGetValue(column, out var v) ? v : null, value)).Select(r => new Dictionary<string, object>(r)).ToList()
                    : new List<Dictionary<string, object>>();
        }

        internal override void ModifyRows(IList<RowChange> changes)
        {
            lock (tables)
            {
                foreach (var c in changes.Where(c => c.Checked && c.Kind != RowChangeKind.Insert))
                    if (!Rows(c.Table).Any(r => Matches(r, c.Where))) throw new Exceptions.LockingException();
                foreach (var c in changes)
                {
                    var rows = Rows(c.Table);
                    if (c.Kind == RowChangeKind.Insert) rows.Add(new Dictionary<string, object>(c.Values));
                    else if (c.Kind == RowChangeKind.Delete) rows.RemoveAll(r => Matches(r, c.Where));
                    else
                        foreach (var row in rows.Where(r => Matches(r, c.Where)))
                            foreach (var v in c.Values) row[v.Key] = v.Value;
                }
            }
        }

        internal override int NextIntKey() { lock (tables) return ++lastIntKey; }

        internal override void NoteIntKey(int key) { lock (tables) if (key > lastIntKey) lastIntKey = key; }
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

    /// <summary>The XpoProvider key of a connection string names no registered provider.</summary>
    public partial class CannotFindAppropriateConnectionProviderException : Exception
    {
        public CannotFindAppropriateConnectionProviderException(string provider)
            : base($"Cannot find an appropriate connection provider: the XpoProvider '{provider}' is not registered.") { }
    }

    /// <summary>The database of a connection string could not be opened.</summary>
    public partial class UnableToOpenDatabaseException : Exception
    {
        public UnableToOpenDatabaseException(string connectionString, Exception innerException)
            : base($"Unable to open database. Connection string: '{connectionString}'; Error: '{innerException?.Message}'", innerException) { }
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
