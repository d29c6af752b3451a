// Stand-in for the DevExpress XAF security system's object space provider (DevExpress.ExpressApp.Security): what AddSecuredXpo creates.
using System.Data;
using DevExpress.Xpo;

namespace DevExpress.ExpressApp.Security
{
    /// <summary>
    /// The provider of AddSecuredXpo: its object spaces are SecuredXPObjectSpaces; the nonsecured ones (logon, updaters)
    /// are plain XPObjectSpaces.
    /// </summary>
    public partial class SecuredObjectSpaceProvider : DevExpress.ExpressApp.Xpo.XPObjectSpaceProvider
    {
        public SecuredObjectSpaceProvider(string connectionString, IDbConnection connection, bool threadSafe)
            : base(connectionString, connection, threadSafe) { }

        public override IObjectSpace CreateObjectSpace()
            => new SecuredXPObjectSpace(TypesInfo, () => new UnitOfWork(DataLayer)) { InstantFeedbackMappingMode = InstantFeedbackMappingMode };
    }
}
