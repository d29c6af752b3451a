/*
 * Double-clicking a category-to-task link opens the linked task's detail view in the current
 * window, not the link itself.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    public class CategoryToTaskLinkDoubleClickController : DoubleClickController<CategoryToTaskLink>
    {
        protected override void CustomProcessSelectedItem(object? sender, CustomProcessListViewSelectedItemEventArgs e)
        {
            // The task is loaded into a new object space, which the new detail view then uses.
            var os = Application.CreateObjectSpace<CategoryToTaskLink>();

            var t = os.GetObject(CurrentObject?.Task);

            // Without a task, Handled stays false and the default double-click processing runs.
            if (t.IsNull())
            {
                return;
            }

            e.InnerArgs.ShowViewParameters.TargetWindow = TargetWindow.Current;
            e.InnerArgs.ShowViewParameters.CreatedView = Application.CreateDetailView(os, t);
            // Handled is set only after a task view was prepared.
            e.Handled = true;
        }
    }
}
