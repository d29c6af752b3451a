/*
 * Extends list views of TObjectType with extra columns beyond the model's displayable properties.
 * On activation it gathers the property names referenced in the current user's role permission
 * criteria for TObjectType, plus names supplied by the subclass. It appends any name not already
 * present to the collection source's semicolon-separated DisplayableProperties string. The same
 * merge runs again whenever the view raises CustomizeDisplayableProperties; the handler is
 * attached in OnActivated and detached in OnDeactivated.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.Xpo;
using Elledex.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class AdditionalDisplayablePropertiesControllerBase<TObjectType> : BusinessObjectListViewController<TObjectType>
    where TObjectType : XPBaseObject
{
    /// <summary>
    /// Subclasses return property names that must also be loaded; they are appended after the
    /// permission-derived names.
    /// </summary>
    protected abstract IEnumerable<string> GetNeededAdditionalDisplayableProperties();
    string[] additionalDisplayableProperties = Enumerable.Empty<string>().ToArray();
    public AdditionalDisplayablePropertiesControllerBase() : base() { }
    protected override void OnActivated()
    {
        base.OnActivated();

        // The merged list has to be stored before GetUpdatedDisplayableProperties runs, because
        // that method reads the field.
        this.SetAdditionalDisplayableProperties(GetPredefinedAdditionalDisplayableProperties());
        View.CollectionSource.DisplayableProperties = GetUpdatedDisplayableProperties(View.CollectionSource.DisplayableProperties);

        View.CustomizeDisplayableProperties += View_CustomizeDisplayableProperties;
    }
    protected virtual void SetAdditionalDisplayableProperties(IEnumerable<string> predefinedAdditionalDisplayableProperties)
    {
        additionalDisplayableProperties = predefinedAdditionalDisplayableProperties.Concat(this.GetNeededAdditionalDisplayableProperties()).ToArray();
    }
    protected virtual IEnumerable<string> GetPredefinedAdditionalDisplayableProperties()
    {
        // Parses each member and object permission criterion targeting TObjectType and takes the
        // property names it references; with no current user the null result falls back to an
        // empty sequence.
        return this.Application.CurrentUser?.Roles
                       .SelectMany(x => x.TypePermissions.Where(p => p.TargetType == typeof(TObjectType)))
                       .SelectMany(x => x.MemberPermissions.Select(m => m.Criteria).Concat(x.ObjectPermissions.Select(m => m.Criteria)))
                       .SelectMany(x => CriteriaOperator.Parse(x).GetCriteriaOperandProperties()).Select(x => x.PropertyName).Distinct(true)
                   ?? Enumerable.Empty<string>()
                   .Distinct();
    }

    void View_CustomizeDisplayableProperties(object sender, CustomizeDisplayablePropertiesEventArgs e)
    {
        e.DisplayableProperties = GetUpdatedDisplayableProperties(e.DisplayableProperties);
        View.CollectionSource.DisplayableProperties = e.DisplayableProperties;
    }

    string GetUpdatedDisplayableProperties(string displayableProperties)
    {
        if (additionalDisplayableProperties.IsNull())
            return displayableProperties;

        var updatedDisplayableProperties = displayableProperties;
        // Brackets are stripped only for the comparison, so "[Name];Status" yields Name and
        // Status, while the returned string keeps its original text.
        var dispPropsAsArray = displayableProperties.Replace("[", "").Replace("]", "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var propertyName in additionalDisplayableProperties)
        {
            // Example: "Name;Status" with extras Owner and Name gives "Name;Status;Owner".
            if (dispPropsAsArray.Any(x => x == propertyName))
                continue;
            updatedDisplayableProperties = updatedDisplayableProperties + ";" + propertyName;
        }

        return updatedDisplayableProperties;
    }

    protected override void OnDeactivated()
    {
        View.CustomizeDisplayableProperties -= View_CustomizeDisplayableProperties;

        base.OnDeactivated();
    }
}
