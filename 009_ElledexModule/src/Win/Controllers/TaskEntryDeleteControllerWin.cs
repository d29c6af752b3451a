using Elledex.Extensions;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Extensions;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Windows-specific subclass that adds no behaviour of its own; everything comes from
    /// TaskEntryDeleteController.
    /// </summary>
    public class TaskEntryDeleteControllerWin : TaskEntryDeleteController
    {
        public TaskEntryDeleteControllerWin()
        {
        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }
    }
}
