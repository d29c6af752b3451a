using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Editors;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Hides filter, batch edit, call and view variant actions when tasks are shown in the resource
    /// scheduler.
    /// </summary>
    public class TaskSchedulerViewController : BusinessObjectListViewController<Task>
    {
        public TaskSchedulerViewController()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            if (View.Editor is not SchedulerListEditorRessources editor)
            {
                return;
            }

            try
            {
                // Missing controllers contribute no actions, so the chain never fails on null.
                var actions = (Frame.GetController<TaskFilterController>()?.Actions ??
                               Enumerable.Empty<ActionBase>()).Concat(
                                  Frame.GetController<BatchEditTaskInPopupListViewController>()?.Actions ??
                                  Enumerable.Empty<ActionBase>()).Concat(
                                  Frame.GetController<PhoneNumberNewCallController>()?.Actions ??
                                  Enumerable.Empty<ActionBase>()).Concat(
                                  Frame.GetController<ViewVariantsTaskController>()?.Actions ??
                                  Enumerable.Empty<ActionBase>());

                // The key names this controller, so the deactivation can be told apart from other
                // reasons in the actions' Active list.
                actions.ForEach(x => x.Active.SetItemValue("TaskSchedulerViewController", false));
            }
            catch
            {
                //ignore
            }
        }

        protected override void OnDeactivated()
        {
            var actions = (Frame.GetController<TaskFilterController>()?.Actions ??
                           Enumerable.Empty<ActionBase>()).Concat(
                              Frame.GetController<BatchEditTaskInPopupListViewController>()?.Actions ??
                              Enumerable.Empty<ActionBase>()).Concat(
                              Frame.GetController<PhoneNumberNewCallController>()?.Actions ??
                              Enumerable.Empty<ActionBase>()).Concat(
                              Frame.GetController<ViewVariantsTaskController>()?.Actions ??
                              Enumerable.Empty<ActionBase>());
            foreach (var action in actions)
            {
                action.Active.RemoveItem("TaskSchedulerViewController");
            }

            base.OnDeactivated();
        }
    }
}
