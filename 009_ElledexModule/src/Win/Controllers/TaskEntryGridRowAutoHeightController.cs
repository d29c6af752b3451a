/*
 * Toggles automatic row height in the task entry grid and stores the choice in the model column
 * bound to Text. The view is released from the frame, and the grid and model are changed. The
 * model is then reloaded into the view, and the view is put back in the same frame.
 */
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Persistent.Base;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Editors;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryGridRowAutoHeightController : BusinessObjectListViewController<TaskEntry>
    {
        public SimpleAction SetRowAutoHeight;
        public TaskEntryGridRowAutoHeightController()
        {
            SetRowAutoHeight = new SimpleAction(this, "SetRowAutoHeight", PredefinedCategory.ObjectsCreation)
            {
                Caption = "Autom. Zeilenhöhe",
                ImageName = "CellsAutoHeight",
            };
            SetRowAutoHeight.Execute += SetRowAutoHeight_Execute;
        }
        private void SetRowAutoHeight_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            ListView currentListView = (ListView)Frame.View;
            // Proceeds only when the frame accepts releasing its current view; otherwise nothing
            // changes.
            if (Frame.SetView(null, true))
            {
                if (currentListView.Editor is GridListEditor gridListEditor)
                {
                    var modelColumn = gridListEditor.Model.Columns.FirstOrDefault(x => x.PropertyName == "Text") as IModelRichTextColumn;
                    GridView gridView = gridListEditor.GridView;
                    gridView.OptionsView.RowAutoHeight = !gridView.OptionsView.RowAutoHeight;
                    gridView.LayoutChanged();
                    // CustomHeight is written as -1 while auto height is on and 0 while it is off,
                    // so a second click reverses the first.
                    if (gridView.OptionsView.RowAutoHeight)
                    {
                        modelColumn.CustomHeight = -1;
                    }
                    else
                    {
                        modelColumn.CustomHeight = 0;
                    }
                }
                // LoadModel(false) reapplies the edited model settings before the view is set back
                // into the frame.
                currentListView.LoadModel(false);
                Frame.SetView(currentListView);
            }
        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }
    }
}
