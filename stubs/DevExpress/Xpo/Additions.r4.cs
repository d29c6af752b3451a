// Stand-in for XPO data-store exceptions (DevExpress.Xpo.DB.Exceptions) added by helper r4: only what Elledex uses.
using System;

namespace DevExpress.Xpo.DB.Exceptions
{
    /// <summary>The database schema lacks objects the persistent classes need and has to be updated.</summary>
    public partial class SchemaCorrectionNeededException : Exception
    {
        public SchemaCorrectionNeededException() : base("The database schema needs to be updated.") { }
        public SchemaCorrectionNeededException(string message) : base(message) { }
        public SchemaCorrectionNeededException(string message, Exception innerException) : base(message, innerException) { }
    }
}
