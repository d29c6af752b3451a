/*
 * Profession lookup record with no members of its own. It relies on the shared simple base,
 * appears in navigation, and is not offered in the New menu.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[XafDisplayName("Beruf")]
[DefaultClassOptions]
[CreatableItem(false)]
public class Profession : Elledex.Xpo.Persistent.SimpleBaseObjectOid {
    public Profession(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
