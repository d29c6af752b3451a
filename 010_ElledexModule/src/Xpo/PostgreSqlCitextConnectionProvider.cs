using System.Data;
using System.Data.Common;
using DevExpress.Xpo.DB;
using Npgsql;

namespace Elledex.Xpo;

/// <summary>
/// PostgreSQL provider that creates string columns as citext, so that comparisons, sorting and
/// unique indexes ignore case as they do on SQL Server. Used with "XpoProvider=PostgreSqlCitext"
/// in the connection string after Register() was called.
/// </summary>
public class PostgreSqlCitextConnectionProvider : PostgreSqlConnectionProvider
{
    public new const string XpoProviderTypeString = "PostgreSqlCitext";

    private static readonly object SyncRoot = new();
    private static bool registered;

    public PostgreSqlCitextConnectionProvider(IDbConnection connection, AutoCreateOption autoCreateOption)
        : base(connection, autoCreateOption)
    {
    }

    /// <summary>
    /// Registers the provider name "PostgreSqlCitext" with XPO; calling it again does nothing.
    /// </summary>
    public static void Register()
    {
        lock (SyncRoot)
        {
            if (registered) return;
            DataStoreBase.RegisterDataStoreProvider(XpoProviderTypeString, CreateProviderFromString);
            registered = true;
        }
    }

    /// <summary>
    /// Opens an Npgsql connection for the connection string (without its XpoProvider key). When
    /// XPO may create the schema, the citext extension is created first if the database lacks it.
    /// </summary>
    public static new IDataStore CreateProviderFromString(string connectionString, AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect)
    {
        var connection = new NpgsqlConnection(RemoveXpoProvider(connectionString));
        objectsToDisposeOnDisconnect = new IDisposable[] { connection };
        if (autoCreateOption == AutoCreateOption.DatabaseAndSchema || autoCreateOption == AutoCreateOption.SchemaOnly)
        {
            EnsureCitextExtension(connection);
        }
        return new PostgreSqlCitextConnectionProvider(connection, autoCreateOption);
    }

    /// <summary>
    /// Every string column, limited or not, becomes citext; the length limit stays with XPO's Size check.
    /// </summary>
    protected override string GetSqlCreateColumnTypeForString(DBTable table, DBColumn column) => "citext";

    private static string RemoveXpoProvider(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
        builder.Remove("XpoProvider");
        return builder.ConnectionString;
    }

    private static void EnsureCitextExtension(NpgsqlConnection connection)
    {
        bool wasClosed = connection.State == ConnectionState.Closed;
        try
        {
            if (wasClosed) connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE EXTENSION IF NOT EXISTS citext";
            command.ExecuteNonQuery();
        }
        catch (PostgresException)
        {
            // Missing rights: if the extension is missing too, creating the first string column
            // reports it.
        }
        finally
        {
            if (wasClosed && connection.State != ConnectionState.Closed) connection.Close();
        }
    }
}
