/*
 * Adds an Edit-category action that duplicates the selected task entries, with a German caption
 * and tooltip, and routes its Execute event to TaskEntryCopy_Execute.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    public partial class TaskEntryCopyController : NestedTaskEntryFileControllerBaseWin
    {
        private SimpleAction TaskEntryCopy;

        public TaskEntryCopyController() : base()
        {
            // Sets the base controller's IgnoreNoFile to true before the action is created.
            IgnoreNoFile = true;
            TaskEntryCopy = new SimpleAction(this, this.GetActionID(nameof(TaskEntryCopy)), DevExpress.Persistent.Base.PredefinedCategory.Edit)
            {
                Caption = "Eintrag kopieren / duplizieren",
                ImageName = "Copy",
                ToolTip = "Eintrag in diesen Vorgang duplizieren. Dateien werden ebenfalls dupliziert.",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects,
            };
            TaskEntryCopy.Execute += TaskEntryCopy_Execute;
        }
    }
}
