/*
 * Index1 value that index presets can offer. It reaches its own Index1Presets row through a
 * computed alias and is linked many-to-many with IndexPresetsBase through PresetsSelections.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[CreatableItem(false)]
public class Index1 : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Index1(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// EvaluateAlias runs the free join on Index1Presets.Index1 against this Oid on each read and
    /// yields null when no such row exists.
    /// </summary>
    [XafDisplayName("Vorbelegung")]
    [PersistentAlias("[<Index1Presets>][Index1.Oid = ^.Oid].Single()")]
    [Browsable(false)]
    public BusinessObjects.MasterData.Index1Presets Presets { 
        get {
            return EvaluateAlias(nameof(Presets)) as BusinessObjects.MasterData.Index1Presets;
        } 
    }

    [XafDisplayName("Auswahl Vorbelegungen")]
    [VisibleInDetailView(false)]
    [Association("IndexTemplate-Index1Selections")]
    public XPCollection<BusinessObjects.MasterData.IndexPresetsBase> PresetsSelections {
        get { return GetCollection<BusinessObjects.MasterData.IndexPresetsBase>(nameof(PresetsSelections)); }
    }
}
