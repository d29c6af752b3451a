// Stand-in for DevExpress XPO additions (DevExpress.Xpo.DisplayNameAttribute, DevExpress.Xpo.DB DBTable/DBColumn and the SQL column type hook) and the grids'
// server-mode core (DevExpress.Data.Helpers.ServerModeCore): only the members Elledex calls.
using System;
using System.Collections.Generic;

namespace DevExpress.Xpo
{
    /// <summary>The display name of a persistent member.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public partial class DisplayNameAttribute : Attribute
    {
        public DisplayNameAttribute(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; }
    }
}

namespace DevExpress.Xpo.DB
{
    /// <summary>A table of the database schema.</summary>
    public partial class DBTable
    {
        public DBTable() { }
        public DBTable(string name) { Name = name; }
        public string Name { get; set; }
        public List<DBColumn> Columns { get; } = new List<DBColumn>();
        /// <summary>The persistent class kept in the table (null for the link table of a many-to-many association).</summary>
        internal Type ObjectType { get; set; }
    }

    /// <summary>A column of a database table.</summary>
    public partial class DBColumn
    {
        public DBColumn() { }
        public DBColumn(string name, int size) { Name = name; Size = size; }
        public string Name { get; set; }
        /// <summary>The length limit of a string column; 0 means unlimited.</summary>
        public int Size { get; set; }
        /// <summary>The type of the values the column keeps.</summary>
        internal Type StorageType { get; set; }
    }

    public abstract partial class ConnectionProviderSql
    {
        /// <summary>The SQL type used when a string column is created.</summary>
        protected virtual string GetSqlCreateColumnTypeForString(DBTable table, DBColumn column)
            => column != null && column.Size > 0 ? $"varchar({column.Size})" : "text";
    }
}

namespace DevExpress.Data.Helpers
{
    /// <summary>The server-mode data core of grids and lists.</summary>
    public abstract partial class ServerModeCore
    {
        /// <summary>When true, filtering and sorting compare strings case-insensitively for every data source.</summary>
        public static bool DefaultForceCaseInsensitiveForAnySource { get; set; }
    }
}
