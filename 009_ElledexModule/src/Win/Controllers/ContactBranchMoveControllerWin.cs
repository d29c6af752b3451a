/*
 * Supplies the WinForms pieces the shared contact branch-move controller asks for: the grid's
 * active filter, the number of rows left after it, and a modeless help window. The static helper
 * does the work, and the controller only forwards View or Application to it.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.XtraGrid.Views.Base;
using Elledex.Extensions;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Forms;
using System.Windows.Forms;
using ListView = DevExpress.ExpressApp.ListView;

namespace Elledex.Module.Win.Controllers
{
    internal static class BranchMoveControllerWinHelper
    {
        public static CriteriaOperator GetFilterCriteria(ListView view)
        {
            // Reads the filter currently applied through the grid's data controller.
            return view.TryGetGridView().DataController.FilterCriteria;
        }

        public static int GetFilteredCount(ListView view)
        {
            // DataRowCount counts only the rows that pass the grid's current filter.
            return view.TryGetGridView().DataRowCount;
        }

        public static void ShowHelpDocument(XafApplication application, string title, string html)
        {
            // Parent is null when the main window is not a WinWindow, and the help form then opens
            // without an owner.
            var parent = (application.MainWindow as DevExpress.ExpressApp.Win.WinWindow)?.Form;
            var form = new HelpViewerForm(title, html, parent);
            // Show is modeless, so the user can keep working while the help stays open.
            form.Show(parent);
        }
    }

    public class ContactBranchMoveControllerWin : ContactBranchMoveController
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
