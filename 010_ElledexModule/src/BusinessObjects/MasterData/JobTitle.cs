/*
 * Job title lookup record with no members of its own. It is built on the shared simple base,
 * listed in navigation, and hidden from the New menu.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[XafDisplayName("Position")]
[DefaultClassOptions]
[CreatableItem(false)]
public class JobTitle : Elledex.Xpo.Persistent.SimpleBaseObjectOid {
    public JobTitle(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
