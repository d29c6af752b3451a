/*
 * Index3 value that index presets can offer. It looks up its Index3Presets row through an alias
 * and joins IndexPresetsBase many-to-many through PresetsSelections.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class Index3 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Index3(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// Matches Index3Presets.Index3 against this Oid whenever it is read; the result is null when
    /// no such row exists.
    /// </summary>
    [XafDisplayName("Vorbelegung")]
    [PersistentAlias("[<Index3Presets>][Index3.Oid = ^.Oid].Single()")]
    [Browsable(false)]
    public BusinessObjects.MasterData.Index3Presets Presets { 
        get {
            return EvaluateAlias(nameof(Presets)) as BusinessObjects.MasterData.Index3Presets;
        } 
    }

    [XafDisplayName("Auswahl Vorbelegungen")]
    [VisibleInDetailView(false)]
    [Association("IndexTemplate-Index3Selections")]
    public XPCollection<BusinessObjects.MasterData.IndexPresetsBase> PresetsSelections {
        get { return GetCollection<BusinessObjects.MasterData.IndexPresetsBase>(nameof(PresetsSelections)); }
    }
}
