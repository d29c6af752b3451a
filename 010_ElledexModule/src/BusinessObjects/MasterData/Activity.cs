/*
 * Activity master data record that adds two decimal cost rates and a default flag to the shared
 * description base. XAF lists it in navigation but leaves it out of the New menu. Each setter goes
 * through SetPropertyValue, so XPO raises the change notification and marks the object as modified
 * before saving.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[XafDisplayName("Tätigkeit")]
[ImageName("WorkingHours")]
[CreatableItem(false)]
public class Activity : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Activity(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// Decimal keeps the rate exact in base ten, so stored amounts are not rounded the way binary
    /// floating point would round them.
    /// </summary>
    decimal _costRate;
    [XafDisplayName("Kostensatz")]
    public decimal CostRate {
        get { return _costRate; }
        set { SetPropertyValue(nameof(CostRate), ref _costRate, value); }
    }

    decimal _costRateIntern;
    [XafDisplayName("Kostensatz intern")]
    public decimal CostRateIntern {
        get { return _costRateIntern; }
        set { SetPropertyValue(nameof(CostRateIntern), ref _costRateIntern, value); }
    }

    bool _isDefault;
    [XafDisplayName("Ist Standard")]
    public bool IsDefault {
        get { return _isDefault; }
        set { SetPropertyValue(nameof(IsDefault), ref _isDefault, value); }
    }
}
