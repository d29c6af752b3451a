/*
 * Fills the dock panel with the TaskEntry rows whose Task.Oid matches the current TObjectType
 * object, or the row focused in a separate tasks dock panel identified by TasksDockPanelID. The
 * first time that tasks panel becomes active, its grid's focus changes start refiltering this
 * panel. The first call to OnBeforeAddControlOnDockPanel builds the panel's controls and hides the
 * toolbar until the grid exists. It also deactivates most actions, embeds the frame template and
 * connects the preview, so each focused TaskEntry row is passed to TPreviewController.SetPreview.
 * The grid's group-panel context menu gains an item that saves the panel view's layout.
 */
using System.Windows.Forms.Layout;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.Win.Preview;
using Elledex.Xpo.Persistent;
using LlamachantFramework.Module;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public abstract class DockPanelListViewTaskEntryControllerBase<TObjectType, TPreviewController> : DockPanelListViewController<DevExpress.ExpressApp.ListView, TObjectType, TaskEntry>
        where TObjectType : ElledexBaseObjectGuid
        where TPreviewController : DevExpress.ExpressApp.ViewController, IPreviewController
    {
        /// <summary>
        /// Two helpers: the first follows the tasks panel grid, the second follows this panel's
        /// TaskEntry grid; both are disposed in OnDeactivated.
        /// </summary>
        private readonly RxGridViewHelper rxGridViewHelper = new();
        private readonly RxGridViewHelper rxTaskEntryGridViewHelper = new();

        /// <summary>
        /// Parsed from TasksDockPanelID in OnAfterConstruction; new Guid throws if the ID is not a
        /// GUID string.
        /// </summary>
        private Guid _TasksDockPanelGuid;
        private Guid _PreviewDockPanelGuid;
        private TPreviewController? _previewController;
        private const string ContextMenuHideKey = "DockPanelTaskEntryContextMenu";
        /// <summary>
        /// Actions whose IDs are listed here stay active in the panel frame; every other action is
        /// deactivated under ContextMenuHideKey.
        /// </summary>
        private static readonly string[] KeptActionIds =
        [
            "TaskEntryOpenFolderControllerWin.OpenFolder",
            "ShowToolbar",
            "ListViewShowObject"
        ];
        protected abstract string TasksDockPanelID { get; }
        protected abstract string PreviewDockPanelID { get; }
        protected override string DockPanelText => "Lesebereich";
        protected override string DockPanelImageUri => "spreadsheet/mailmergepreview";

        protected override void OnActivated()
        {
            base.OnActivated();

            // A main form without a dock manager has no panels to follow, as in OnDeactivated.
            if (GetDockManager() is { } dockManager)
                dockManager.ActivePanelChanged += ActivePanelChanged;
        }
        protected override void OnDeactivated()
        {
            var dockManager = GetDockManager();
            if (dockManager is not null)
            {
                dockManager.ActivePanelChanged -= ActivePanelChanged;
            }
            rxGridViewHelper.Dispose();
            rxTaskEntryGridViewHelper.Dispose();

            var dockPanel = GetDockPanel();
            // Removes the popup handler only when the panel's first child control is a GridControl
            // whose default view is a GridView.
            if (dockPanel?.ControlContainer.Controls.Count > 0)
            {
                var grigControl = dockPanel?.ControlContainer.Controls[0].CastAs<DevExpress.XtraGrid.GridControl>();
                if (grigControl is not null)
                {
                    var gridView = grigControl.DefaultView.CastAs<DevExpress.XtraGrid.Views.Grid.GridView>();
                    if (gridView is not null)
                    {
                        gridView.PopupMenuShowing -= GridView_PopupMenuShowing;
                    }
                }
            }
            base.OnDeactivated();
        }

        protected override void OnAfterConstruction()
        {
            base.OnAfterConstruction();

            // The abstract IDs are read after construction, so they are available to OnActivated
            // and ActivePanelChanged later on.
            _TasksDockPanelGuid = new Guid(TasksDockPanelID);
            _PreviewDockPanelGuid = new Guid(PreviewDockPanelID);
        }

        /// <summary>
        /// Reacts only to the panel whose ID equals the tasks GUID and that already holds a
        /// control. It then reaches the grid through IViewHolder, ListView and GridListEditor.
        /// </summary>
        private void ActivePanelChanged(object sender, DevExpress.XtraBars.Docking.ActivePanelChangedEventArgs e)
        {
            var dockPanel = e.Panel;
            if (dockPanel.IsNull() || dockPanel.ID != _TasksDockPanelGuid)
            {
                return;
            }
            if (dockPanel.ControlContainer?.Controls.Count == 0)
            {
                return;
            }
            var gridView = ((((dockPanel.ControlContainer.Controls[0]) as DevExpress.ExpressApp.Templates.IViewHolder)?.View as DevExpress.ExpressApp.ListView)?.Editor as DevExpress.ExpressApp.Win.Editors.GridListEditor)
                ?.GridView;

            if (gridView.IsNull())
            {
                return;
            }
            rxGridViewHelper.RegisterFocusedRowChangedEvent(gridView);
            rxGridViewHelper.SetFocusedRowChangedEventAction(TasksGridViewFocusedRowChanged);
            // After a successful hookup the handler unsubscribes, so the tasks grid is wired once.
            // If no grid was found, the subscription stays and the next activation retries.
            dockPanel.DockManager.ActivePanelChanged -= ActivePanelChanged;
        }

        private void TasksGridViewFocusedRowChanged(DevExpress.XtraGrid.Views.Grid.GridView x)
        {
            if (x.IsNotNull() && x.GridControl.Focused)
            {
                var focusedRowObject = x.FocusedRowObject;
                if (focusedRowObject is null)
                {
                    return;
                }

                // Resolves the key from several row shapes. A raw Guid is used as is; a business
                // object gives its Oid. An ObjectRecord or XpoDataViewRecord gives its Guid key or
                // Oid member, or else is loaded through this controller's ObjectSpace. Anything
                // else gives null, which leads to the Guid.Empty filter.
                Guid? oid = focusedRowObject switch
                {
                    Guid guid => guid,
                    ElledexBaseObjectGuid baseObject => baseObject.Oid,
                    DevExpress.ExpressApp.ObjectRecord oRec when oRec.ObjectKeyValue is Guid keyValue => keyValue,
                    DevExpress.ExpressApp.ObjectRecord => (base.ObjectSpace.GetObject(focusedRowObject) as ElledexBaseObjectGuid)?.Oid,
                    DevExpress.ExpressApp.Xpo.XpoDataViewRecord xDRec when xDRec.ContainsMember("Oid") && xDRec["Oid"] is Guid recordOid => recordOid,
                    DevExpress.ExpressApp.Xpo.XpoDataViewRecord => (base.ObjectSpace.GetObject(focusedRowObject) as ElledexBaseObjectGuid)?.Oid,
                    _ => null
                };
                SetViewSourceCriteria(oid.HasValue ? GetViewSourceCriteria(oid.Value) : null);
            }
        }

        /// <summary>
        /// With no current object this returns null, so the panel is filtered to Guid.Empty.
        /// </summary>
        protected override DevExpress.Data.Filtering.CriteriaOperator GetViewSourceCriteria()
        {
            if (CurrentObject.IsNull())
            {
                return null;
            }
            return GetViewSourceCriteria(CurrentObject.Oid);
        }
        protected DevExpress.Data.Filtering.CriteriaOperator GetViewSourceCriteria(Guid oid)
        {
            // Builds a criterion matching TaskEntry objects whose Task reference has the given
            // Oid.
            return DevExpress.Data.Filtering.CriteriaOperator.FromLambda<TaskEntry>(x => x.Task.Oid == oid);
        }
        /// <summary>
        /// With no dock panel, nothing happens and the base is not called. An empty panel is built
        /// here once; later calls only re-hide the toolbar and defer to the base, which reapplies
        /// the criterion.
        /// </summary>
        protected override void OnBeforeAddControlOnDockPanel()
        {
            var dockPanel = GetDockPanel();
            if (dockPanel.IsNull())
            {
                return;
            }
            if (dockPanel.ControlContainer.Controls.Count == 0)
            {
                // The toolbar is hidden before CreateControls, and the returned action removes the
                // guard that keeps it hidden.
                var deactivateToolbar = HideToolbarUntilBuilt();
                dockPanelView.CreateControls();

                DeactivateContextMenuActions();
                var template = (System.Windows.Forms.Control)dockPanelFrame.Template;
                template.Dock = System.Windows.Forms.DockStyle.Fill;

                dockPanel.ControlContainer?.Controls.Add(template);
                // The guard is released only after the grid's handle exists and queued work runs,
                // so the toolbar stays hidden through the build.
                DetachWhenGridIsReady((System.Windows.Forms.Control)dockPanelView.Control, deactivateToolbar);

                _previewController = Frame.GetController<TPreviewController>();
                // Clears any earlier preview before the first row is focused.
                _previewController.SetPreview(null);

                var gridView = (dockPanelView.Control as DevExpress.XtraGrid.GridControl).DefaultView as DevExpress.XtraGrid.Views.Grid.GridView;
                rxTaskEntryGridViewHelper.RegisterFocusedRowChangedEvent(gridView);
                rxTaskEntryGridViewHelper.SetFocusedRowChangedEventAction(x =>
                {
                    if (x is not null)
                    {
                        var GetObjectFunc = () => base.ObjectSpace.GetObject(x.FocusedRowObject);

                        // Every shape except Guid resolves through GetObject in this controller's
                        // ObjectSpace, so the previewed entry belongs to the host's object space,
                        // not the panel's.
                        var taskEntry = x.FocusedRowObject switch
                        {
                            Guid guid => base.ObjectSpace.GetObjectByKey<TaskEntry>(x.FocusedRowObject),
                            DevExpress.ExpressApp.ObjectRecord oRec => GetObjectFunc() as TaskEntry,
                            DevExpress.ExpressApp.Xpo.XpoDataViewRecord xDRec => GetObjectFunc() as TaskEntry,
                            TaskEntry focusedObject => GetObjectFunc() as TaskEntry,
                            _ => null
                        };
                        // A row that resolves to no TaskEntry leaves the current preview
                        // unchanged.
                        if (taskEntry is not null)
                        {
                            _previewController?.SetPreview(taskEntry);
                        }
                    }
                });
                gridView.PopupMenuShowing += GridView_PopupMenuShowing;
            }
            else
            {
                (dockPanelFrame?.Template as DevExpress.ExpressApp.Templates.ISupportActionsToolbarVisibility)?.SetVisible(false);
                base.OnBeforeAddControlOnDockPanel();
            }
        }
        private void DeactivateContextMenuActions()
        {
            foreach (var controller in dockPanelFrame.Controllers.Values)
            {
                // Controllers of this type name keep all their actions; the check compares the
                // type name string only.
                if (controller.GetType().Name == "ViewVariantsTaskEntryController")
                {
                    continue;
                }
                foreach (DevExpress.ExpressApp.Actions.ActionBase action in controller.Actions)
                {
                    if (!KeptActionIds.Contains(action.Id))
                    {
                        action.Active[ContextMenuHideKey] = false;
                    }
                }
            }
        }
        /// <summary>
        /// If the template is not a NestedFrameTemplateV2 with a Bar toolbar, the toolbar is hidden
        /// once and a no-op is returned. Otherwise every later attempt to show the bar hides it
        /// again until the returned action runs.
        /// </summary>
        private System.Action HideToolbarUntilBuilt()
        {
            var supportToolbar = dockPanelFrame.Template as DevExpress.ExpressApp.Templates.ISupportActionsToolbarVisibility;
            supportToolbar?.SetVisible(false);
            if (dockPanelFrame.Template is not DevExpress.ExpressApp.Win.Templates.Bars.NestedFrameTemplateV2 template || template.ToolBar is not DevExpress.XtraBars.Bar toolBar)
            {
                return () => { };
            }

            EventHandler onVisibleChanged = (object sender, EventArgs e) =>
            {
                if (toolBar.Visible)
                {
                    supportToolbar?.SetVisible(false);
                }
            };
            toolBar.VisibleChanged += onVisibleChanged;

            return () => toolBar.VisibleChanged -= onVisibleChanged;
        }
        private static void DetachWhenGridIsReady(System.Windows.Forms.Control grid, System.Action detach)
        {
            // With a handle already present, BeginInvoke queues the release behind the messages
            // now pending.
            if (grid.IsHandleCreated)
            {
                grid.BeginInvoke(detach);
                return;
            }

            // Handle not yet created - attach and detach once the handle is there
            // to avoid possible exception:
            // "NotSupportedException: Invoke or BeginInvoke cannot be called on a control until the window handle has been created."

            EventHandler? onHandleCreated = null;
            // The handler removes itself on first use, so the release is queued exactly once.
            onHandleCreated = (s, e) =>
            {
                grid.HandleCreated -= onHandleCreated;
                grid.BeginInvoke(detach);
            };
            grid.HandleCreated += onHandleCreated;
        }

        private void GridView_PopupMenuShowing(object sender, DevExpress.XtraGrid.Views.Grid.PopupMenuShowingEventArgs e)
        {
            // The save item is added only to the group-panel menu.
            if (e.MenuType != DevExpress.XtraGrid.Views.Grid.GridMenuType.Group)
            {
                return;
            }

            DevExpress.Utils.Menu.DXMenuItem saveLayout = new DevExpress.Utils.Menu.DXMenuItem("Layout speichern");
            saveLayout.BeginGroup = true;
            saveLayout.ImageOptions.ImageUri = "Action_SaveScript";
            saveLayout.Click += (s, args) =>
            {
                try
                {
                    // The static IsSaving flag is raised around the save, and the finally block
                    // clears it even if saving fails.
                    SaveLayoutController.IsSaving = true;
                    dockPanelView.SaveModel();
                    "Layout wurde gespeichert".ShowMsgBox();
                }
                catch (Exception ex)
                {
                    ex.ShowAndThrowUserFriendlyException("Das Layout konnte nicht gespeichert werden. Bitte starten Sie Elledex neu und versuchen es erneut.", false);
                }
                finally
                {
                    SaveLayoutController.IsSaving = false;
                }
            };
            e.Menu.Items.Add(saveLayout);
        }
    }
}
