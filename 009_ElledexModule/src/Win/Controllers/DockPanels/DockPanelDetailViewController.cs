/*
 * Creates the detail view shown in a dock panel from a copy of a model view whose id has "_DP"
 * appended, so the panel's layout can differ from the normal detail view. When no view id is
 * given, the default detail view of the dock panel's object type is used. The copy is made in the
 * application model only if it does not exist yet. Before the new view is created, the previous
 * panel view is closed. The new view shows dockPanelCurrentObject inside either the given object
 * space or a fresh one.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.Win.Utils;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.Win.Controllers.BaseControllers;
using System.Linq.Expressions;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public abstract class DockPanelDetailViewController<TView, TObjectType, TDockPanelViewObjectType> :
        DockPanelViewControllerBase<TView, TObjectType, DetailView, TDockPanelViewObjectType>
        where TView : ObjectView
        where TObjectType : class
        where TDockPanelViewObjectType : class
    {
        protected TDockPanelViewObjectType dockPanelCurrentObject;

        public DockPanelDetailViewController()
            : base()
        {
        }

        protected override DetailView CreateDockPanelView(string defaultDetailViewId = null)
        {
            return this.CreateDockPanelView(defaultDetailViewId, null);
        }

        protected override void OnBeforeAddControlOnDockPanel()
        {
            base.OnBeforeAddControlOnDockPanel();
        }

        protected virtual DetailView CreateDockPanelView(string defaultDetailViewId = null, IObjectSpace os = null)
        {
            // A null or empty id falls back to the default detail view id of
            // TDockPanelViewObjectType.
            if (defaultDetailViewId.IsEmpty()) defaultDetailViewId = Application.GetDetailViewId(typeof(TDockPanelViewObjectType));

            var detailViewId = $"{defaultDetailViewId}_DP";
            // The clone is made only once, so for an id X the model node X_DP is created on the
            // first call and reused afterwards; if X itself is missing, nothing is cloned.
            if (Application.Model.Views.FirstOrDefault(x => x.Id == detailViewId) is not ModelNode)
            {
                (Application.Model.Views.FirstOrDefault(x => x.Id == defaultDetailViewId) as ModelNode)?.Clone(detailViewId);
            }

            dockPanelView?.Close();

            // A disposed object space cannot be used, and the object it loaded is dropped with it.
            if (os is not null && os.IsDisposed)
            {
                os = null;
                dockPanelCurrentObject = null;
            }
            if (os is null) os = Application.CreateObjectSpace(typeof(TObjectType));

            // The object shown may be null, for example after a disposed space was discarded.
            return Application.CreateDetailView(os, detailViewId, false, dockPanelCurrentObject);
        }
    }
}
