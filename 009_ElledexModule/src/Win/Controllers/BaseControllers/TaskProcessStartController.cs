using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Extensions;
using System.Collections.Generic;

namespace Elledex.Module.Win.Controllers.BaseControllers {
    public class TaskProcessStartController : ProcessStartControllerBaseWin<Task> {
        /// <summary>
        /// Takes its process start setting from the global task configuration.
        /// </summary>
        protected override string GlobalConfigOption() { return GlobalConfig.Instance.ProcessStartConfigTask; }

        public TaskProcessStartController() : base() { }

        /// <summary>
        /// The placeholders of the command line: the task's properties, then its contact's and
        /// the current user's.
        /// </summary>
        protected override List<(string Name, string Value)> GetPropertiesList() => CurrentObject.GetPropertiesList();
    }
}
