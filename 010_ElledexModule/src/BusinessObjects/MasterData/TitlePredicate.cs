/*
 * Predicate lookup record with no members of its own. It relies on the shared simple base, appears
 * in navigation, and cannot be created from the New menu.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[XafDisplayName("Prädikat")]
[DefaultClassOptions]
[CreatableItem(false)]
public class TitlePredicate : Elledex.Xpo.Persistent.SimpleBaseObjectOid {
    public TitlePredicate(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
