// Stand-in for DevExpress XPO's SQL providers (DevExpress.Xpo.DB: ConnectionProviderSql, PostgreSqlConnectionProvider, MSSqlConnectionProvider): the rows of
// the persistent classes kept in database tables through ADO.NET, with parameters. The SQL is PostgreSQL's, the database these machines run.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace DevExpress.Xpo.DB
{
    /// <summary>
    /// Base of the SQL database providers: opens the connection (a database that can't be reached fails here), creates a
    /// table per persistent class with a column per persistent member, and reads and writes their rows. The list of
    /// stored classes is the table XPObjectType; generated integer keys come from the sequence XpoIntKey.
    /// </summary>
    public abstract partial class ConnectionProviderSql : DataStoreBase, IDisposable
    {
        const string ObjectTypeTable = "XPObjectType";
        readonly object syncRoot = new object();
        readonly HashSet<string> readyTables = new HashSet<string>();
        bool sequenceReady;

        protected ConnectionProviderSql(IDbConnection connection, AutoCreateOption autoCreateOption) : base(autoCreateOption)
        {
            Connection = connection;
            try
            {
                if (connection.State != ConnectionState.Open) connection.Open();
            }
            catch (Exception e)
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
                builder.Remove("Password");
                throw new Exceptions.UnableToOpenDatabaseException(builder.ConnectionString, e);
            }
        }

        public IDbConnection Connection { get; }
        public virtual string ConnectionString => Connection?.ConnectionString;

        static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        /// <summary>The SQL type a column is created with.</summary>
        protected virtual string GetSqlCreateColumnType(DBTable table, DBColumn column)
        {
            var t = column.StorageType;
            if (t == typeof(bool)) return "boolean";
            if (t == typeof(byte) || t == typeof(sbyte) || t == typeof(short)) return "smallint";
            if (t == typeof(ushort) || t == typeof(int)) return "integer";
            if (t == typeof(uint) || t == typeof(long)) return "bigint";
            if (t == typeof(ulong)) return "numeric(20,0)";
            if (t == typeof(float)) return "real";
            if (t == typeof(double)) return "double precision";
            if (t == typeof(decimal)) return "numeric(28,8)";
            if (t == typeof(DateTime)) return "timestamp";
            if (t == typeof(TimeSpan)) return "interval";
            if (t == typeof(Guid)) return "uuid";
            if (t == typeof(byte[])) return "bytea";
            return GetSqlCreateColumnTypeForString(table, column);
        }

        static readonly Type[] sqlTypes = { typeof(bool), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal),
            typeof(DateTime), typeof(TimeSpan), typeof(Guid), typeof(byte[]), typeof(string) };

        /// <summary>A stored value as a parameter value; values of other types are written as text (their type converter's).</summary>
        static object ToDb(DBColumn column, object value)
        {
            if (value == null) return DBNull.Value;
            var t = column.StorageType ?? typeof(string);
            if (value is DateTime d) return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
            if (t == typeof(byte) || t == typeof(sbyte)) return Convert.ToInt16(value);
            if (t == typeof(ushort)) return Convert.ToInt32(value);
            if (t == typeof(uint)) return Convert.ToInt64(value);
            if (t == typeof(ulong)) return Convert.ToDecimal(value);
            if (sqlTypes.Contains(t)) return value;
            return TypeDescriptor.GetConverter(t).ConvertToInvariantString(value);
        }

        static object FromDb(DBColumn column, object value)
        {
            if (value == null || value is DBNull) return null;
            var t = column.StorageType ?? typeof(string);
            if (t.IsInstanceOfType(value)) return value;
            if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            return TypeDescriptor.GetConverter(t).ConvertFromInvariantString((string)value);
        }

        IDbCommand Command(string sql, IList<object> parameters, IDbTransaction transaction = null)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            for (int i = 0; i < parameters.Count; i++)
            {
                var p = command.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = parameters[i];
                command.Parameters.Add(p);
            }
            return command;
        }

        int Execute(string sql, IList<object> parameters, IDbTransaction transaction = null)
        {
            using (var command = Command(sql, parameters, transaction))
            {
                try { return command.ExecuteNonQuery(); }
                catch (DbException e) { throw new Exceptions.SqlExecutionErrorException(sql, string.Join(", ", parameters), e); }
            }
        }

        object Scalar(string sql, params object[] parameters)
        {
            using (var command = Command(sql, parameters)) return command.ExecuteScalar();
        }

        /// <summary>The columns a table has in the database; null when it has no such table.</summary>
        HashSet<string> ExistingColumns(string table)
        {
            var result = new HashSet<string>();
            using (var command = Command("SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @p0", new object[] { table }))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) result.Add(reader.GetString(0));
            return result.Count == 0 ? null : result;
        }

        /// <summary>A WHERE clause for the columns' values (NULL as IS NULL), its parameters appended to the list.</summary>
        static string Where(DBTable table, Dictionary<string, object> where, List<object> parameters)
            => string.Join(" AND ", where.Select(w =>
            {
                if (w.Value == null) return Quote(w.Key) + " IS NULL";
                parameters.Add(ToDb(table.Columns.First(c => c.Name == w.Key), w.Value));
                return Quote(w.Key) + " = @p" + (parameters.Count - 1);
            }));

        internal override IEnumerable<Type> GetObjectTypes()
        {
            var result = new List<Type>();
            lock (syncRoot)
            {
                if (ExistingColumns(ObjectTypeTable) == null) return result;
                using (var command = Command($"SELECT {Quote("TypeName")}, {Quote("AssemblyName")} FROM {Quote(ObjectTypeTable)}", new object[0]))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(ResolveType(reader.GetString(0), reader.GetString(1)));
            }
            return result.Where(t => t != null);
        }

        internal override void UpdateSchema(DBTable[] tables)
        {
            lock (syncRoot)
                foreach (var table in tables.Where(t => !readyTables.Contains(t.Name)))
                {
                    var existing = ExistingColumns(table.Name);
                    var missing = table.Columns.Where(c => existing == null || !existing.Contains(c.Name)).ToList();
                    // With AutoCreateOption.SchemaAlreadyExists this stub still checks the schema
                    // and throws when a table or column is missing, unlike XPO, where that option
                    // skips schema verification altogether.
                    if (missing.Count > 0 && (AutoCreateOption == AutoCreateOption.None || AutoCreateOption == AutoCreateOption.SchemaAlreadyExists))
                        throw new Exceptions.SchemaCorrectionNeededException($"The table '{table.Name}' or its columns {string.Join(", ", missing.Select(c => c.Name))} are missing.");
                    if (existing == null)
                        Execute($"CREATE TABLE {Quote(table.Name)} ({string.Join(", ", table.Columns.Select(c => Quote(c.Name) + " " + GetSqlCreateColumnType(table, c)))})", new object[0]);
                    else
                        foreach (var c in missing) Execute($"ALTER TABLE {Quote(table.Name)} ADD COLUMN {Quote(c.Name)} {GetSqlCreateColumnType(table, c)}", new object[0]);
                    if (table.ObjectType != null)
                    {
                        if (ExistingColumns(ObjectTypeTable) == null)
                            Execute($"CREATE TABLE {Quote(ObjectTypeTable)} ({Quote("TypeName")} text, {Quote("AssemblyName")} text)", new object[0]);
                        Execute($"INSERT INTO {Quote(ObjectTypeTable)} SELECT @p0, @p1 WHERE NOT EXISTS (SELECT 1 FROM {Quote(ObjectTypeTable)} WHERE {Quote("TypeName")} = @p0)",
                            new object[] { table.ObjectType.FullName, table.ObjectType.Assembly.GetName().Name });
                    }
                    readyTables.Add(table.Name);
                }
        }

        internal override List<Dictionary<string, object>> SelectRows(DBTable table, string column, object value)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (syncRoot)
            {
                var existing = ExistingColumns(table.Name);
                if (existing == null) return rows;
                var columns = table.Columns.Where(c => existing.Contains(c.Name)).ToList();
                var parameters = new List<object>();
                // Text columns are read as text: a provider may create them with a type of an extension (citext).
                var sql = $"SELECT {string.Join(", ", columns.Select(c => Quote(c.Name) + (sqlTypes.Contains(c.StorageType) && c.StorageType != typeof(string) ? "" : "::text")))} FROM {Quote(table.Name)}";
                if (column != null) sql += " WHERE " + Where(table, new Dictionary<string, object> { [column] = value }, parameters);
                using (var command = Command(sql, parameters))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(columns.Select((c, i) => new { c.Name, Value = FromDb(c, reader.GetValue(i)) }).ToDictionary(x => x.Name, x => x.Value));
            }
            return rows;
        }

        internal override void ModifyRows(IList<RowChange> changes)
        {
            if (changes.Count == 0) return;
            lock (syncRoot)
                using (var transaction = Connection.BeginTransaction())
                {
                    foreach (var c in changes)
                    {
                        var parameters = new List<object>();
                        string sql;
                        if (c.Kind == RowChangeKind.Insert)
                        {
                            parameters.AddRange(c.Values.Select(v => ToDb(c.Table.Columns.First(col => col.Name == v.Key), v.Value)));
                            sql = $"INSERT INTO {Quote(c.Table.Name)} ({string.Join(", ", c.Values.Keys.Select(Quote))}) VALUES ({string.Join(", ", c.Values.Select((v, i) => "@p" + i))})";
                        }
                        else if (c.Kind == RowChangeKind.Update)
                        {
                            parameters.AddRange(c.Values.Select(v => ToDb(c.Table.Columns.First(col => col.Name == v.Key), v.Value)));
                            var set = string.Join(", ", c.Values.Select((v, i) => Quote(v.Key) + " = @p" + i));
                            sql = $"UPDATE {Quote(c.Table.Name)} SET {set} WHERE {Where(c.Table, c.Where, parameters)}";
                        }
                        else
                            sql = $"DELETE FROM {Quote(c.Table.Name)} WHERE {Where(c.Table, c.Where, parameters)}";
                        if (Execute(sql, parameters, transaction) == 0 && c.Checked && c.Kind != RowChangeKind.Insert)
                        {
                            transaction.Rollback();
                            throw new Exceptions.LockingException();
                        }
                    }
                    transaction.Commit();
                }
        }

        void EnsureSequence()
        {
            if (sequenceReady) return;
            Execute($"CREATE SEQUENCE IF NOT EXISTS {Quote("XpoIntKey")}", new object[0]);
            sequenceReady = true;
        }

        internal override int NextIntKey()
        {
            lock (syncRoot)
            {
                EnsureSequence();
                return Convert.ToInt32(Scalar($"SELECT nextval('{Quote("XpoIntKey")}')"));
            }
        }

        internal override void NoteIntKey(int key)
        {
            if (key <= 0) return;
            lock (syncRoot)
            {
                EnsureSequence();
                Scalar($"SELECT setval('{Quote("XpoIntKey")}', GREATEST(@p0, (SELECT last_value FROM {Quote("XpoIntKey")})))", (long)key);
            }
        }

        /// <summary>The connection string without the keys only XPO reads.</summary>
        protected static string WithoutXpoKeys(string connectionString, params string[] keys)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            builder.Remove(XpoProviderTypeParameterName);
            foreach (var key in keys) builder.Remove(key);
            return builder.ConnectionString;
        }

        public virtual void Dispose() => Connection?.Dispose();
    }

    /// <summary>PostgreSQL provider (registered under the XpoProvider key "Postgres").</summary>
    public partial class PostgreSqlConnectionProvider : ConnectionProviderSql
    {
        public const string XpoProviderTypeString = "Postgres";

        public PostgreSqlConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption) : base(connection, autoCreateOption) { }

        public static string GetConnectionString(string server, string userId, string password, string database)
            => $"{XpoProviderTypeParameterName}={XpoProviderTypeString};Server={server};User ID={userId};Password={password};Database={database};Encoding=UNICODE";

        public static string GetConnectionString(string server, int port, string userId, string password, string database)
            => $"{XpoProviderTypeParameterName}={XpoProviderTypeString};Server={server};Port={port};User ID={userId};Password={password};Database={database};Encoding=UNICODE";

        /// <summary>Opens an Npgsql connection (the program ships the package; it is loaded by name) for the connection string.</summary>
        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            var connection = (IDbConnection)Activator.CreateInstance(Type.GetType("Npgsql.NpgsqlConnection, Npgsql", true), WithoutXpoKeys(connectionString, "Encoding"));
            objectsToDisposeOnDisconnect = new IDisposable[] { connection };
            return new PostgreSqlConnectionProvider(connection, autoCreateOption);
        }
    }

    /// <summary>SQL Server provider (the XpoProvider key "MSSqlServer", also taken when a connection string names none). No SQL Server
    /// runs on these machines: the connection opens only where one is reachable, and the stand-in keeps no rows in it.</summary>
    public partial class MSSqlConnectionProvider : ConnectionProviderSql
    {
        public const string XpoProviderTypeString = "MSSqlServer";

        public MSSqlConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption) : base(connection, autoCreateOption) { }

        public static IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
        {
            var connection = new System.Data.SqlClient.SqlConnection(WithoutXpoKeys(connectionString));
            objectsToDisposeOnDisconnect = new IDisposable[] { connection };
            return new MSSqlConnectionProvider(connection, autoCreateOption);
        }
    }
}
