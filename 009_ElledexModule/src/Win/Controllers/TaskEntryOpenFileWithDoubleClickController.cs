/*
 * Lets a double-click on a task entry in any list view, nested ones included, open the entry's
 * file in the system's default program instead of the usual object view. On activation it hooks
 * the frame's ListViewProcessCurrentObjectController, and on deactivation it unhooks it. The
 * handler takes over only when the current entry has a non-blank file path; otherwise the standard
 * processing runs.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.DockPanels;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryOpenFileWithDoubleClickController : BusinessObjectViewController<TaskEntry>
    {
        /// <summary>
        /// Held so OnDeactivated can unsubscribe from the same instance. It stays null when the
        /// frame has no such controller, and both the hook and the unhook are then skipped.
        /// </summary>
        private ListViewProcessCurrentObjectController processCurrentObjectController;

        public TaskEntryOpenFileWithDoubleClickController()
        {
            TargetViewNesting = Nesting.Any;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            processCurrentObjectController = Frame.GetController<ListViewProcessCurrentObjectController>();
            if (processCurrentObjectController is not null)
            {
                processCurrentObjectController.CustomProcessSelectedItem += processCurrentObjectController_CustomProcessSelectedItem;
            }
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            if (processCurrentObjectController is not null)
            {
                processCurrentObjectController.CustomProcessSelectedItem -= processCurrentObjectController_CustomProcessSelectedItem;
            }
            base.OnDeactivated();
        }

        private void processCurrentObjectController_CustomProcessSelectedItem(object sender, CustomProcessListViewSelectedItemEventArgs e)
        {
            if (CurrentObject.IsNull() || CurrentObject.FilePath.IsEmptyOrWhiteSpace())
            {
                return;
            }

            // Marking the event handled suppresses the default open-view behaviour. It is set only
            // after the path check, so entries without a file still open normally.
            e.Handled = true;

            try
            {
                // Both dock-panel previews in the master frame are cleared before the file is
                // launched. A missing controller is skipped by the null-conditional call, and any
                // exception is saved and not rethrown, so the file still opens.
                Frame.GetMasterFrame().GetController<TaskDetailViewDockPanelPreviewController>()?.SetPreview(null);
                Frame.GetMasterFrame().GetController<TaskListViewDockPanelPreviewController>()?.SetPreview(null);
            }
            catch (Exception exc)
            {
                exc.Save();
            }

            FileLinkObject.OpenFileWithDefaultProgram(CurrentObject.FilePath);
        }
    }
}
