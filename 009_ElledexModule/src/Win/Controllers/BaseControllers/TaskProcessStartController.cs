using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.BaseControllers {
    public class TaskProcessStartController : ProcessStartControllerBaseWin<Task> {
        /// <summary>
        /// Takes its process start setting from the global task configuration.
        /// </summary>
        protected override string GlobalConfigOption() { return GlobalConfig.Instance.ProcessStartConfigTask; }

        public TaskProcessStartController() : base() { }
    }
}
