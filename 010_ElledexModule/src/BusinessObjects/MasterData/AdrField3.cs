/*
 * AdrField3 lookup record with no members of its own. All of its data comes from the shared
 * description base, and it is not offered in the New menu.
 */
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class AdrField3 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public AdrField3(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
