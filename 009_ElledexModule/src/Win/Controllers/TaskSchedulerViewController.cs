/*
 * While a task list view is shown in the resource scheduler editor, hides the actions of four
 * other task controllers and shows them again on deactivation. Activation records exactly which
 * actions it hid, so deactivation undoes only those.
 */
using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Editors;

namespace Elledex.Module.Win.Controllers
{
    public class TaskSchedulerViewController : BusinessObjectListViewController<Task>
    {
        public TaskSchedulerViewController()
        {
        }

        // The actions hidden on activation, shown again on deactivation.
        private ActionBase[] hiddenActions;

        protected override void OnActivated()
        {
            base.OnActivated();

            // With any other list editor, hiddenActions stays null and deactivation has nothing to
            // restore.
            if (View.Editor is not SchedulerListEditorRessources editor)
            {
                return;
            }

            try
            {
                // A controller missing from the frame contributes an empty sequence, so the
                // concatenation works with any subset of the four.
                var actions = (Frame.GetController<TaskFilterController>()?.Actions ??
                               Enumerable.Empty<ActionBase>()).Concat(
                                  Frame.GetController<BatchEditTaskInPopupListViewController>()?.Actions ??
                                  Enumerable.Empty<ActionBase>()).Concat(
                                  Frame.GetController<PhoneNumberNewCallController>()?.Actions ??
                                  Enumerable.Empty<ActionBase>()).Concat(
                                  Frame.GetController<ViewVariantsTaskController>()?.Actions ??
                                  Enumerable.Empty<ActionBase>());

                // Each action gets a false Active entry under this controller's name, which
                // OnDeactivated removes again. Other deactivation reasons on the same actions are
                // left untouched.
                actions.ForEach(x => x.Active.SetItemValue("TaskSchedulerViewController", false));
                hiddenActions = actions.ToArray();
            }
            catch
            {
                //ignore
            }
        }

        protected override void OnDeactivated()
        {
            foreach (var action in hiddenActions ?? Enumerable.Empty<ActionBase>())
            {
                action.Active.RemoveItem("TaskSchedulerViewController");
            }
            // Cleared so that a later activation with a different editor doesn't restore stale
            // actions.
            hiddenActions = null;

            base.OnDeactivated();
        }
    }
}
