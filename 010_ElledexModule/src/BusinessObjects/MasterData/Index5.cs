/*
 * Index5 value that index presets can offer. An alias fetches its Index5Presets row, and
 * PresetsSelections ties it many-to-many to IndexPresetsBase.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class Index5 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Index5(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// Joins Index5Presets on Index5 equal to this Oid each time it is read; it is null without a
    /// match.
    /// </summary>
    [XafDisplayName("Vorbelegung")]
    [PersistentAlias("[<Index5Presets>][Index5.Oid = ^.Oid].Single()")]
    [Browsable(false)]
    public BusinessObjects.MasterData.Index5Presets Presets { 
        get {
            return EvaluateAlias(nameof(Presets)) as BusinessObjects.MasterData.Index5Presets;
        } 
    }

    [XafDisplayName("Auswahl Vorbelegungen")]
    [VisibleInDetailView(false)]
    [Association("IndexTemplate-Index5Selections")]
    public XPCollection<BusinessObjects.MasterData.IndexPresetsBase> PresetsSelections {
        get { return GetCollection<BusinessObjects.MasterData.IndexPresetsBase>(nameof(PresetsSelections)); }
    }
}
