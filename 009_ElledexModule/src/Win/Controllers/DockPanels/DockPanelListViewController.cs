/*
 * Shows a second list view of TDockPanelViewObjectType in a dock panel, filtered by a criterion
 * that each subclass supplies through GetViewSourceCriteria. CreateDockPanelView builds a "_DP"
 * copy of the default list view model if none exists yet, creates a collection source in a new
 * object space, and applies the criterion. When the focused row changes in the host view's grid
 * while that grid has focus, CreateControlOnDockPanel is called. OnBeforeAddControlOnDockPanel
 * then reapplies the criterion and refreshes. If the frame has a LinkToListViewController, its
 * link is copied into ParentListView and ParentFrame on activation and on every LinkChanged.
 */
using System;
using System.Linq;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public abstract class DockPanelListViewController<TView, TObjectType, TDockPanelViewObjectType> : Elledex.Module.Win.Controllers.BaseControllers.DockPanelViewControllerBase<TView, TObjectType, DevExpress.ExpressApp.ListView, TDockPanelViewObjectType>
        where TView : DevExpress.ExpressApp.ObjectView
        where TObjectType : class
        where TDockPanelViewObjectType : class
    {
        /// <summary>
        /// Holds the focused-row subscription on the host grid and is disposed in OnDeactivated.
        /// </summary>
        private readonly RxGridViewHelper rxGridViewHelper;
        /// <summary>
        /// Collection source behind the dock panel list view. CreateViewSource sets it and
        /// ClearComponents sets it to null; while it is null, the parameterless
        /// SetViewSourceCriteria overloads do nothing.
        /// </summary>
        private DevExpress.ExpressApp.CollectionSourceBase? _viewSource;
        private DevExpress.ExpressApp.SystemModule.LinkToListViewController? _linkController;
        /// <summary>
        /// Cached host grid, so InitGridView wires the focus handler only once per activation;
        /// OnDeactivated resets it so the next activation wires it again.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView? _gridView;
        public DockPanelListViewController()
        {
            rxGridViewHelper = new RxGridViewHelper();
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            _linkController = Frame.GetController<DevExpress.ExpressApp.SystemModule.LinkToListViewController>();
            if (_linkController is not null)
            {
                _linkController.LinkChanged += _linkController_LinkChanged;
                // The link may already be set before any LinkChanged event fires, so it is read
                // once here.
                CustomizeLinkedListView();
            }
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();

            InitGridView();
        }
        protected override void OnViewChanged()
        {
            base.OnViewChanged();

            InitGridView();
        }
        protected override void OnDeactivated()
        {
            if (_linkController is not null)
            {
                _linkController.LinkChanged -= _linkController_LinkChanged;
                _linkController = null;
            }
            rxGridViewHelper.Dispose();
            _gridView = null;
            base.OnDeactivated();
        }
        protected override void ClearComponents()
        {
            dockPanelView?.Close();
            _viewSource = null;

            base.ClearComponents();
        }

        protected DevExpress.ExpressApp.ListView? ParentListView { get; private set; }
        public DevExpress.ExpressApp.Frame? ParentFrame { get; private set; }
        protected virtual DevExpress.ExpressApp.CollectionSourceBase CreateViewSource(DevExpress.ExpressApp.IObjectSpace os, string listViewId)
        {
            _viewSource = Application.CreateCollectionSource(os, typeof(TDockPanelViewObjectType), listViewId);
            return _viewSource;
        }
        protected void SetViewSourceCriteria()
        {
            SetViewSourceCriteria(_viewSource, GetViewSourceCriteria());
        }
        protected void SetViewSourceCriteria(DevExpress.Data.Filtering.CriteriaOperator? criteria)
        {
            SetViewSourceCriteria(_viewSource, criteria);
        }
        /// <summary>
        /// A null criterion becomes an Oid == Guid.Empty filter instead of leaving the list
        /// unfiltered.
        /// </summary>
        protected virtual void SetViewSourceCriteria(DevExpress.ExpressApp.CollectionSourceBase? viewSource, DevExpress.Data.Filtering.CriteriaOperator? criteria)
        {
            if (viewSource is null)
            {
                return;
            }

            if (criteria is null)
            {
                criteria = DevExpress.Data.Filtering.CriteriaOperator.Parse($"Oid == '{Guid.Empty}'");
            }

            try
            {
                // The criterion lives under one key per object type, for example "DP_TaskEntry".
                // The key is created with an empty string first, then replaced with the operator
                // object, so repeated calls overwrite it rather than stacking filters.
                viewSource.SetCriteria($"DP_{viewSource.ObjectTypeInfo.Name}", "");
                viewSource.Criteria[$"DP_{viewSource.ObjectTypeInfo.Name}"] = criteria;
            }
            catch (Exception)
            {
                // If applying the criterion throws, the source falls back to the Guid.Empty
                // filter.
                viewSource.SetCriteria($"DP_{viewSource.ObjectTypeInfo.Name}", $"Oid == '{Guid.Empty}'");
            }
        }
        /// <summary>
        /// For a default ID such as "X_ListView", the panel uses "X_ListView_DP". The model node is
        /// cloned and configured only while that ID is absent; later calls reuse the saved node.
        /// </summary>
        protected override DevExpress.ExpressApp.ListView CreateDockPanelView(string defaultDetailViewId)
        {
            var defaultListViewId = Application.GetListViewId(typeof(TDockPanelViewObjectType));
            var listViewId = $"{defaultListViewId}_DP";
            if (Application.Model.Views.FirstOrDefault(x => x.Id == listViewId) is not DevExpress.ExpressApp.Model.Core.ModelNode model)
            {
                // If the default view is not in the model either, model stays null and nothing is
                // configured, but SaveModel still runs.
                model = Application.Model.Views.FirstOrDefault(x => x.Id == defaultListViewId) as DevExpress.ExpressApp.Model.Core.ModelNode;
                model = model?.Clone(listViewId);
                if (model is DevExpress.ExpressApp.Model.IModelListView list)
                {
                    // The clone loads in server view mode, keeps filtering on, drops all
                    // predefined filters, and hides the footer, group panel and find panel.
                    list.DataAccessMode = DevExpress.ExpressApp.CollectionSourceDataAccessMode.ServerView;
                    list.FilterEnabled = true;
                    foreach (var filter in (model as DevExpress.ExpressApp.SystemModule.IModelListViewFilter).Filters.ToArray())
                    {
                        filter.Remove();
                    }
                    list.IsFooterVisible = false;
                    list.IsGroupPanelVisible = false;
                    (model as DevExpress.ExpressApp.SystemModule.IModelListViewShowFindPanel).ShowFindPanel = false;
                }
                dockPanelFrame.SaveModel();
            }
            // The object space is created for TObjectType, while the collection source holds
            // TDockPanelViewObjectType.
            DevExpress.ExpressApp.IObjectSpace os = Application.CreateObjectSpace(typeof(TObjectType));
            CreateViewSource(os, listViewId);
            SetViewSourceCriteria(_viewSource, GetViewSourceCriteria());
            // The list view is created as a non-root view over the prepared source.
            return Application.CreateListView(listViewId, _viewSource, false);
        }
        /// <summary>
        /// A null result makes the panel show the Guid.Empty filter.
        /// </summary>
        protected abstract DevExpress.Data.Filtering.CriteriaOperator? GetViewSourceCriteria();
        protected override void OnBeforeAddControlOnDockPanel()
        {
            //Note: avoid calling 'RecreateView' in OnBeforeAddControlOnDockPanel
            if (_viewSource is not null)
            {
                // The criterion is recomputed on every show, so it follows the host's current
                // object or row.
                SetViewSourceCriteria(_viewSource, GetViewSourceCriteria());
                if (dockPanelView?.IsControlCreated == true)//else NotSupportedException: Creating a Control handle on non-GUI thread.
                {
                    dockPanelView?.RefreshDataSource();
                }
            }
            base.OnBeforeAddControlOnDockPanel();
        }
        private void InitGridView()
        {
            // Once a grid is cached, later OnViewControlsCreated and OnViewChanged calls are
            // ignored.
            if (_gridView.IsNotNull())
            {
                return;
            }
            _gridView = ((View as DevExpress.ExpressApp.ListView)?.Editor as DevExpress.ExpressApp.Win.Editors.GridListEditor)?.GridView;
            InitGridView(_gridView);
        }
        protected void InitGridView(DevExpress.XtraGrid.Views.Grid.GridView gridView)
        {
            if (gridView.IsNotNull())
            {
                rxGridViewHelper.RegisterFocusedRowChangedEvent(gridView);
                // Row changes made while the grid control lacks focus do not rebuild the panel.
                rxGridViewHelper.SetFocusedRowChangedEventAction(x =>
                {
                    if (x.GridControl is not null && x.GridControl.Focused)
                    {
                        CreateControlOnDockPanel();
                    }
                });
            }
        }
        private void _linkController_LinkChanged(object? sender, EventArgs e)
        {
            CustomizeLinkedListView();
        }
        private void CustomizeLinkedListView()
        {
            // Only a link that actually carries a list view replaces ParentListView; otherwise the
            // previous values remain.
            if (_linkController.Link is not null && _linkController.Link.ListView is not null)
            {
                ParentListView = _linkController.Link.ListView;
                ParentFrame = _linkController.Frame;
            }
        }
    }
}
