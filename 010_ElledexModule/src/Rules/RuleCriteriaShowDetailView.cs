/*
 * Defines a DevExpress criteria validation rule and its properties class. The properties class
 * adds one setting to the standard criteria settings: a model detail view (`DetailViewToShow`).
 * `Properties` hides the inherited member, which is why warning CS0108 is disabled.
 * `PropertiesType` reports the properties class to the rule base.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword

namespace Elledex.Module.Rules;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Validation;

public class RuleCriteriaShowDetailView : RuleCriteria
{
    public const string ContextID = "RuleShowDetailView";

    public RuleCriteriaShowDetailView(string id, ContextIdentifiers targetContextIDs, Type objectType) : base(id,
        targetContextIDs, objectType)
    {
    }

    public RuleCriteriaShowDetailView()
    {
    }

    public RuleCriteriaShowDetailView(IRuleCriteriaProperties properties) : base(properties)
    {
    }

    /// <summary>
    /// Casts the base properties object to the extended interface. The cast throws
    /// `InvalidCastException` if that object does not implement it.
    /// </summary>
    public IRuleCriteriaShowDetailViewProperties Properties { get { return (IRuleCriteriaShowDetailViewProperties)base.Properties; } }

    public IRuleCriteriaShowDetailViewProperties GetProperties()
    {
        return Properties;
    }

    /// <summary>
    /// Must name a type that implements `IRuleCriteriaShowDetailViewProperties`, or the
    /// `Properties` cast above fails.
    /// </summary>
    public override Type PropertiesType { get { return typeof(RuleCriteriaShowDetailViewProperties); } }
}

[DomainComponentAttribute]
public class RuleCriteriaShowDetailViewProperties : RuleCriteriaProperties, IRuleCriteriaShowDetailViewProperties
{
    private IModelDetailView? _detailViewToShow;

    public IModelDetailView? DetailViewToShow { get { return _detailViewToShow; } set { _detailViewToShow = value; } }
}
