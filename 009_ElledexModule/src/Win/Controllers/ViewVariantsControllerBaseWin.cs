/*
 * WinForms version of the view-variants controller. It asks for delete confirmation with a Yes/No
 * message box and applies variant criteria to the grid's active filter. The six concrete
 * subclasses add nothing but the object type, giving one variants controller each for
 * appointments, contacts, tasks, task entries and the two category link types.
 */
using System.Windows.Forms;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public abstract class ViewVariantsControllerBaseWin<TObjectType> : ViewVariantsControllerBase<TObjectType> where TObjectType : class
    {
        protected ViewVariantsControllerBaseWin()
        {
        }

        protected override bool ShowDeleteConfirmationMessage(string message = "Möchten Sie diese Ansicht wirklich löschen?")
        {
            // Button2 makes "No" the default, so pressing Enter does not delete. Only an explicit
            // Yes returns true.
            return WinFormExtensions.ShowMsgBox(message, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        protected override void ApplyFilterToEditor(CriteriaOperator criteria)
        {
            var listView = View;
            // Does nothing unless the list uses a GridListEditor whose main view is a GridView.
            // Tree lists and other editors keep their filter unchanged.
            if (listView != null && listView.Editor is GridListEditor editor && editor.Grid?.MainView is GridView gridView)
                gridView.ActiveFilterCriteria = criteria;
        }
    }

    public class ViewVariantsAppointmentController : ViewVariantsControllerBaseWin<Appointment>
    {
        public ViewVariantsAppointmentController()
        {
        }
    }

    public class ViewVariantsCategoryToTaskLinkController : ViewVariantsControllerBaseWin<CategoryToTaskLink>
    {
        public ViewVariantsCategoryToTaskLinkController()
        {
        }
    }

    public class ViewVariantsContactController : ViewVariantsControllerBaseWin<Contact>
    {
        public ViewVariantsContactController()
        {
        }
    }

    public class ViewVariantsTaskController : ViewVariantsControllerBaseWin<Task>
    {
        public ViewVariantsTaskController()
        {
        }
    }

    public class ViewVariantsTaskEntryController : ViewVariantsControllerBaseWin<TaskEntry>
    {
        public ViewVariantsTaskEntryController()
        {
        }
    }

    public class ViewVariantsCategoryToContactLinkController : ViewVariantsControllerBaseWin<CategoryToContactLink>
    {
        public ViewVariantsCategoryToContactLinkController()
        {
        }
    }
}
