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

        /// <summary>
        /// Creates a document for the current task from the chosen template (the item's data is
        /// the template path) and files it as a new entry of the task.
        /// </summary>
        protected override void SingleChoiceAction_Execute(object sender, DevExpress.ExpressApp.Actions.SingleChoiceActionExecuteEventArgs e)
        {
            // Folder items carry no data.
            if (e.SelectedChoiceActionItem?.Data is not string templatePath || CurrentObject is null)
                return;

            var fpo = new FilePathOptions { Task = CurrentObject };
            fpo.UpdateFilePathOptions(templatePath, CurrentObject.Subject);
            CreateDocumentWithTaskEntry(fpo);
        }
    }

}
