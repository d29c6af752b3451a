namespace Elledex.Module.Rules;

using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Validation;

/// <summary>
/// Properties of a RuleCriteriaShowDetailView: the criteria rule settings plus the detail view
/// that is shown for an object breaking the rule.
/// </summary>
public interface IRuleCriteriaShowDetailViewProperties : IRuleCriteriaProperties
{
    IModelDetailView? DetailViewToShow { get; set; }
}
