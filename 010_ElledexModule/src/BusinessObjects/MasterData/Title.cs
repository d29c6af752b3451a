/*
 * Salutation lookup record with no members of its own. It is built on the shared simple base,
 * appears in navigation, and is excluded from the New menu.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[XafDisplayName("Anrede")]
[DefaultClassOptions]
[CreatableItem(false)]
public class Title : Elledex.Xpo.Persistent.SimpleBaseObjectOid {
    public Title(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
