/*
 * Task-specific instance of HistoryBaseController; all behavior comes from the base class.
 */
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Model;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Layout;
using DevExpress.ExpressApp.Updating;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.Linq.Expressions;
using DevExpress.Xpo.Metadata;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Data.Filtering;

namespace Elledex.Module.Controllers;

public class TaskHistoryController : HistoryBaseController<Task>
{
    /// <summary>
    /// The constructor and lifecycle overrides only forward to the base, so any change to history
    /// handling belongs in HistoryBaseController&lt;Task&gt;.
    /// </summary>
    public TaskHistoryController() : base()
    {
    }
    protected override void OnActivated()
    {
        base.OnActivated();
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }
    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }
}
