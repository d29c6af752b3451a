/*
 * In nested task entry list views, moves grid focus to the first visible column once the master
 * view's current object changes. The handler removes itself after its first run, so the refocus
 * happens once for each subscription made when the view controls are created.
 */
using System;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryFocusController : BusinessObjectListViewController<TaskEntry>
    {
        private GridView gridView;

        public TaskEntryFocusController()
        {
            TargetViewNesting = Nesting.Nested;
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
            try
            {
                if(View.Editor is GridListEditor gridListEditor && gridListEditor.GridView != null)
                {
                    gridView = gridListEditor.GridView;
                }
                // Subscribes to the master frame's view, not this nested view. Exceptions here,
                // such as from a missing master frame, are swallowed.
                Frame.GetMasterFrame().View.CurrentObjectChanged += View_CurrentObjectChanged;
            }
            catch { }
        }

        private void View_CurrentObjectChanged(object sender, EventArgs e)
        {
            try
            {
                gridView.FocusedColumn = gridView.Columns.FirstOrDefault(c => c.VisibleIndex == 0);
            }
            catch { }
            // This sits in its own try block so the handler is still removed when gridView is null
            // or focusing fails.
            try
            {
                if(Frame != null && Frame.GetMasterFrame() != null)
                {
                    Frame.GetMasterFrame().View.CurrentObjectChanged -= View_CurrentObjectChanged;
                }
            }
            catch { }
        }
    }
}
