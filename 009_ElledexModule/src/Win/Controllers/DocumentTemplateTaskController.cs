using DevExpress.ExpressApp;

using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public partial class DocumentTemplateTaskController : DocumentTemplateControllerBase<ObjectView, Task>
    {

        public DocumentTemplateTaskController()
        {
        }

        /// <summary>
        /// Templates are filtered by the current task's branch. No current object or no branch
        /// means an empty filter string.
        /// </summary>
        protected override Branch GetTemplateBranch()
        {
            return CurrentObject?.Branch;
        }
    }

}
