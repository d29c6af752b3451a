// Stand-in for the model node interfaces of the XAF system module (DevExpress.ExpressApp.SystemModule): list view
// filters, find panel and navigation items; only the members Elledex uses.
using System.Collections.Generic;
using DevExpress.ExpressApp.Model;

namespace DevExpress.ExpressApp.SystemModule
{
    /// <summary>A list view with the predefined filters (SetFilter action).</summary>
    public partial interface IModelListViewFilter : IModelNode
    {
        IModelListViewFilters Filters { get; }
    }

    /// <summary>The Filters node of a list view.</summary>
    public partial interface IModelListViewFilters : IModelNode, IModelList<IModelListViewFilterItem>
    {
        IModelListViewFilterItem CurrentFilter { get; set; }
    }

    /// <summary>A predefined filter node.</summary>
    public partial interface IModelListViewFilterItem : IModelNode
    {
        new string Id { get; set; }
        string Caption { get; set; }
        string Criteria { get; set; }
        string Description { get; set; }
        string ImageName { get; set; }
    }

    /// <summary>A list view with the find panel option.</summary>
    public partial interface IModelListViewShowFindPanel : IModelNode
    {
        bool ShowFindPanel { get; set; }
    }

    /// <summary>The application's navigation items.</summary>
    public partial interface IModelApplicationNavigationItems : IModelNode
    {
        IModelRootNavigationItems NavigationItems { get; }
    }

    /// <summary>The NavigationItems node.</summary>
    public partial interface IModelRootNavigationItems : IModelNode
    {
        IModelNavigationItems Items { get; }
        IEnumerable<IModelNavigationItem> AllItems { get; }
        IModelNavigationItem StartupNavigationItem { get; set; }
        string NavigationStyle { get; set; }
    }

    /// <summary>The Items node of a navigation group.</summary>
    public partial interface IModelNavigationItems : IModelNode, IModelList<IModelNavigationItem>
    {
    }

    /// <summary>A navigation item node.</summary>
    public partial interface IModelNavigationItem : IModelNode
    {
        new string Id { get; set; }
        string Caption { get; set; }
        string ImageName { get; set; }
        string ToolTip { get; set; }
        bool Visible { get; set; }
        IModelView View { get; set; }
        string ObjectKey { get; set; }
        IModelNavigationItems Items { get; }
    }
}
