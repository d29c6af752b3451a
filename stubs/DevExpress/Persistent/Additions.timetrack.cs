// Stand-in for the DevExpress XAF security system's object space provider (DevExpress.ExpressApp.Security): only the members Elledex calls.
using System.Data;
using DevExpress.Xpo;

namespace DevExpress.ExpressApp.Security
{
    /// <summary>The provider AddSecuredXpo adds: its object spaces are SecuredXPObjectSpace; the non-secured ones
    /// (logon, database update) stay plain XPObjectSpace.</summary>
    public partial class SecuredXPObjectSpaceProvider : DevExpress.ExpressApp.Xpo.XPObjectSpaceProvider, IObjectSpaceProvider
    {
        public SecuredXPObjectSpaceProvider(string connectionString, IDbConnection connection, bool threadSafe)
            : base(connectionString, connection, threadSafe) { }

        public new IObjectSpace CreateObjectSpace()
            => new SecuredXPObjectSpace(TypesInfo, () => new UnitOfWork(DataLayer)) { InstantFeedbackMappingMode = InstantFeedbackMappingMode };
    }
}
