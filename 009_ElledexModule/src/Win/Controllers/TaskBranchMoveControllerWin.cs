/*
 * Supplies the Windows Forms parts of the task branch-move list controller: filter criteria,
 * filtered count and help display. Each part is delegated to BranchMoveControllerWinHelper,
 * passing the current view or the application.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Services;

namespace Elledex.Module.Win.Controllers
{
    public class TaskBranchMoveControllerWin : TaskBranchMoveController
    {

        protected override CriteriaOperator GetFilterCriteria()
        {
            return BranchMoveControllerWinHelper.GetFilterCriteria(View);
        }

        protected override int GetFilteredCount()
        {
            return BranchMoveControllerWinHelper.GetFilteredCount(View);
        }

        protected override void ShowHelpDocument(string title, string html)
        {
            BranchMoveControllerWinHelper.ShowHelpDocument(Application, title, html);
        }
    }
}
