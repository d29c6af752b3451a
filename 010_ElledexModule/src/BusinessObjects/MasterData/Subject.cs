/*
 * Subject lookup record that adds nothing to the shared description base. It shows in navigation
 * with its own icon but is kept out of the New menu.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[XafDisplayName("Betreff")]
[ImageName("Header")]
[CreatableItem(false)]
public class Subject : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Subject(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }
}
