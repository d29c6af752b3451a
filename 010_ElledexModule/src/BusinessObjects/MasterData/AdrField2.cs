/*
 * AdrField2 lookup record with no members of its own. It relies entirely on the shared description
 * base and cannot be created from the New menu.
 */
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class AdrField2 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public AdrField2(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
