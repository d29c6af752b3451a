/*
 * Academic title lookup record with no members of its own. It is based on the shared simple base,
 * listed in navigation, and omitted from the New menu.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[XafDisplayName("Akadmischer Titel")]
[DefaultClassOptions]
[CreatableItem(false)]
public class TitleAcademic : Elledex.Xpo.Persistent.SimpleBaseObjectOid {
    public TitleAcademic(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
