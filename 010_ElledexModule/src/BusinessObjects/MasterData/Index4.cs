/*
 * Index4 value that index presets can offer. Its Index4Presets row comes from a computed alias,
 * and PresetsSelections links it many-to-many with IndexPresetsBase.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class Index4 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Index4(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// Evaluated on each read by joining on Index4Presets.Index4 equal to this Oid; it gives null
    /// when no row matches.
    /// </summary>
    [XafDisplayName("Vorbelegung")]
    [PersistentAlias("[<Index4Presets>][Index4.Oid = ^.Oid].Single()")]
    [Browsable(false)]
    public BusinessObjects.MasterData.Index4Presets Presets { 
        get {
            return EvaluateAlias(nameof(Presets)) as BusinessObjects.MasterData.Index4Presets;
        } 
    }

    [XafDisplayName("Auswahl Vorbelegungen")]
    [VisibleInDetailView(false)]
    [Association("IndexTemplate-Index4Selections")]
    public XPCollection<BusinessObjects.MasterData.IndexPresetsBase> PresetsSelections {
        get { return GetCollection<BusinessObjects.MasterData.IndexPresetsBase>(nameof(PresetsSelections)); }
    }
}
