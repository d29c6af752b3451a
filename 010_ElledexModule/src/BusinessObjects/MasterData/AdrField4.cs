/*
 * AdrField4 lookup record with no members of its own. It uses the shared description base as it
 * stands and is excluded from the New menu.
 */
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class AdrField4 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public AdrField4(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
