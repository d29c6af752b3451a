/*
 * Index2 value that index presets can offer. A computed alias finds its Index2Presets row, and
 * PresetsSelections links it many-to-many with IndexPresetsBase.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class Index2 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Index2(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// The join compares Index2Presets.Index2 with this Oid and is evaluated on each read; the cast
    /// gives null if no row matches.
    /// </summary>
    [XafDisplayName("Vorbelegung")]
    [PersistentAlias("[<Index2Presets>][Index2.Oid = ^.Oid].Single()")]
    [Browsable(false)]
    public BusinessObjects.MasterData.Index2Presets Presets { 
        get {
            return EvaluateAlias(nameof(Presets)) as BusinessObjects.MasterData.Index2Presets;
        } 
    }

    [XafDisplayName("Auswahl Vorbelegungen")]
    [VisibleInDetailView(false)]
    [Association("IndexTemplate-Index2Selections")]
    public XPCollection<BusinessObjects.MasterData.IndexPresetsBase> PresetsSelections {
        get { return GetCollection<BusinessObjects.MasterData.IndexPresetsBase>(nameof(PresetsSelections)); }
    }
}
