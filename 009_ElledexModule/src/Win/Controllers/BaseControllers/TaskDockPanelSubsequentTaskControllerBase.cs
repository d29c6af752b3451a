/*
 * Dock panel titled "Folgevorgänge" for root task views. It lists every task that shares the
 * current task's StapleID.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.DockPanels;

namespace Elledex.Module.Win.Controllers.BaseControllers {
    public abstract class TaskDockPanelSubsequentTaskControllerBase<TView> : DockPanelListViewController<TView, Task, Task> where TView : ObjectView {
        #region Constructors
        public TaskDockPanelSubsequentTaskControllerBase() : base() {
            // Active only in root views, not in nested ones.
            TargetViewNesting = Nesting.Root;
        }
        protected override string DockPanelText => "Folgevorgänge";
        protected override string DockPanelImageUri => "BO_Task";
        #endregion
        #region Methods
        protected override CriteriaOperator GetViewSourceCriteria() {
            // With no current task there is no filter to build, so null is returned.
            if( CurrentObject.IsNull() ) { return null; }
            return CriteriaOperator.FromLambda<Task>(x => x.StapleID == CurrentObject.StapleID);
        }
        #endregion
    }
}
