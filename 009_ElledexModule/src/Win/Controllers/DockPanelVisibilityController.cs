/*
 * Shows only the dock panels registered for the active view in the main window and hides the rest.
 * AddDockPanelViewId fills a static map from view ID to panel GUIDs, and SetDockPanelsVisibility
 * reads that map. After the startup window loads, a throttled subscription to the document
 * manager's DocumentActivate event calls SetDockPanelsVisibility with the activated view's ID.
 * Closing views or user-closed inspector windows calls it with no ID, which hides every candidate
 * panel. Before a panel is hidden, its docking state goes into its Saved* properties so that a
 * later restore can put it back.
 */
using DevExpress.XtraBars.Docking;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Templates;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraBars.Docking2010.Views;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using Elledex.Extensions;
using Elledex.Module.Win.Controllers.BaseControllers;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers
{
    public class DockPanelVisibilityController : MainWinWindowController
    {
        /// <summary>
        /// Static, so registrations are shared by all instances of this controller; nothing in this
        /// class removes an entry.
        /// </summary>
        private static readonly Dictionary<string, List<Guid>> _dockPanelViewIDs = new();
        /// <summary>
        /// Kept so the subscription can be replaced when the startup window loads again and
        /// disposed on deactivation.
        /// </summary>
        private IDisposable _documentActivateSubscription;

        public DockPanelVisibilityController()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            ((WinApplication)Application).ShowViewStrategy.StartupWindowLoad += ShowViewStrategy_StartupWindowLoad;
        }

        protected override void OnViewClosed(object sender, EventArgs e)
        {
            base.OnViewClosed(sender, e);
            
            //Reset DockPanelVisibility, when View is closed
            
            if(!IsMdiFormClosing && WinApplication?.ShowViewStrategy?.Inspectors.Count <= 1)
                SetDockPanelsVisibility();
        }

        protected override void OnWindowClosing(object sender, CancelEventArgs e)
        {
            base.OnWindowClosing(sender, e);

            //Reset DockPanelVisibility, when Detailview is closed
            if (!IsMdiFormClosing && e is FormClosingEventArgs { CloseReason: CloseReason.UserClosing } && !Window.IsMain)
            {
                if (WinApplication?.ShowViewStrategy?.Inspectors.Count <= 1)
                    SetDockPanelsVisibility();
            }
        }

        private void ShowViewStrategy_StartupWindowLoad(object sender, EventArgs e)
        {
            //Reset DockPanelVisibility, when View is changed
            if ((((WinWindow)Application?.MainWindow)?.Form as IDocumentsHostWindow)?.DocumentManager is { } manager)
            {
                _documentActivateSubscription?.Dispose();
                // Throttle passes on only the last activation after 100 ms of quiet, so activating
                // three documents within 50 ms updates the panels once, for the third. Documents
                // whose control is not an IViewHolder yield null and are dropped. ObserveOn moves
                // the callback from the timer thread to the controller's SynchronizationContext,
                // where the WinForms panels can be changed.
                _documentActivateSubscription = manager.GetEventAsObservable<DocumentEventArgs>("DocumentActivate")
                       .Throttle(TimeSpan.FromMilliseconds(100))
                       .Select(x => ((x.EventArgs.Document?.Control as IViewHolder)?.View))
                       .Where(x => x.IsNotNull())
                       .ObserveOn(SynchronizationContext)
                       .Subscribe(x => { RunSetDockPanelsVisibility(x?.Id); });
            }
        }

        private void RunSetDockPanelsVisibility(string viewId)
        {
            // Errors are handed to the Save extension instead of propagating out of the
            // subscription callback.
            try
            {
                SetDockPanelsVisibility(viewId);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        protected override void OnDeactivated()
        {
            if (Application is WinApplication application)
            {
                var showViewStrategy = application.ShowViewStrategy;
                if (showViewStrategy != null)
                    showViewStrategy.StartupWindowLoad -= ShowViewStrategy_StartupWindowLoad;
            }
            // Stops DocumentActivate handling once the controller is deactivated.
            _documentActivateSubscription?.Dispose();
            _documentActivateSubscription = null;
            base.OnDeactivated();
        }

        private void SetDockPanelsVisibility()
        {
            SetDockPanelsVisibility(null);
        }

        private void SetDockPanelsVisibility(string viewId)
        {
            if ((((Application?.MainWindow as WinWindow)?.Form as DevExpress.ExpressApp.Win.Templates.IDockManagerHolder)?.DockManager) is { } dockManager)
                if (dockManager.Panels?.Where(x => x.Controls.Count < 2).ToArray() is { } panels)
                {
                    // If IsEmpty reports the ID as empty, a fresh GUID is used, which is never a
                    // key in the map. dockPanelIDs then stays null, so every visible candidate
                    // panel is hidden and none is restored.
                    if (viewId.IsEmpty())
                        viewId = Guid.NewGuid().ToString();

                    _dockPanelViewIDs.TryGetValue(viewId, out var dockPanelIDs);

                    //Hide all DockPanels
                    foreach (var panel in panels.Where(x => x.Visibility != DockVisibility.Hidden).OrderByDescending(x => x.Index).ToArray())
                    {
                        if (dockPanelIDs == null || !dockPanelIDs.Contains(panel.ID))
                        {
                            // Two fixed GUIDs mark whether the panel was visible or auto-hidden;
                            // the restore loop reads this marker back.
                            if (panel.Visibility == DockVisibility.Visible)
                                panel.SavedDockingContainerId = new Guid("C1DAD030-FD8A-4C82-88E1-DA4FCAB787CB");
                            else if (panel.Visibility == DockVisibility.AutoHide)
                                panel.SavedDockingContainerId = new Guid("B229A411-3FBA-49FA-A69E-87634C3DC27D");

                            // Dock, index, tab state and parent are recorded before hiding, so
                            // Restore can put the panel back where it was.
                            panel.SavedDock = panel.Dock;
                            panel.SavedIndex = panel.Index;
                            panel.SavedTabbed = panel.Tabbed;
                            panel.SavedParent = panel.ParentPanel;
                            panel.Visibility = DockVisibility.Hidden;
                            panel.HideImmediately();
                        }
                    }

                    //Open saved DockPanels
                    foreach (var panel in panels.OrderBy(x => x.SavedIndex).ToArray())
                    {
                        // Panels whose SavedDockingContainerId is Guid.Empty, or that are not
                        // currently hidden, are skipped.
                        if (dockPanelIDs != null && dockPanelIDs.Contains(panel.ID) && panel.SavedDockingContainerId != Guid.Empty && panel.Visibility == DockVisibility.Hidden)
                        {
                            if (panel.SavedDockingContainerId == new Guid("C1DAD030-FD8A-4C82-88E1-DA4FCAB787CB"))
                                panel.Restore();
                            else if (panel.SavedDockingContainerId == new Guid("B229A411-3FBA-49FA-A69E-87634C3DC27D"))
                                panel.Visibility = DockVisibility.AutoHide;
                            else
                                panel.Restore();
                        }
                    }
                }
        }

        public static void AddDockPanelViewId(string viewId, string dockPanelId)
        {
            // The Guid constructor throws if dockPanelId is not in a GUID format it accepts; the
            // braced form, such as "{52EF1659-…}", is accepted.
            var id = new Guid(dockPanelId);

            if (_dockPanelViewIDs.TryGetValue(viewId, out var dockPanelIDs))
            {
                // A duplicate registration is ignored, so each view lists a given panel at most
                // once.
                if (!dockPanelIDs.Contains(id))
                    dockPanelIDs.Add(id);
            }
            else
            {
                dockPanelIDs = new List<Guid> { id };
                _dockPanelViewIDs.Add(viewId, dockPanelIDs);
            }
        }
    }
}
