/*
 * Index6 value that index presets can offer. It finds its Index6Presets row through a computed
 * alias and links many-to-many with IndexPresetsBase through PresetsSelections.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class Index6 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Index6(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// Recomputed on each read from Index6Presets rows whose Index6 equals this Oid; null when none
    /// exists.
    /// </summary>
    [XafDisplayName("Vorbelegung")]
    [PersistentAlias("[<Index6Presets>][Index6.Oid = ^.Oid].Single()")]
    [Browsable(false)]
    public BusinessObjects.MasterData.Index6Presets Presets { 
        get {
            return EvaluateAlias(nameof(Presets)) as BusinessObjects.MasterData.Index6Presets;
        } 
    }

    [XafDisplayName("Auswahl Vorbelegungen")]
    [VisibleInDetailView(false)]
    [Association("IndexTemplate-Index6Selections")]
    public XPCollection<BusinessObjects.MasterData.IndexPresetsBase> PresetsSelections {
        get { return GetCollection<BusinessObjects.MasterData.IndexPresetsBase>(nameof(PresetsSelections)); }
    }
}
