/*
 * Adds a view-switch action to scheduler list views that offers day, work week, week, month,
 * timeline and Gantt layouts. Each choice item carries its SchedulerViewType as data. Executing
 * the action hands that type to the SwitchView method of the SchedulerListEditorRessources editor.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Scheduler.Win;
using Elledex.Module.Win.Editors;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.XtraScheduler;
using System.ComponentModel;

namespace Elledex.Module.Win.Controllers
{
    // For more typical usage scenarios, be sure to check out https://documentation.devexpress.com/eXpressAppFramework/clsDevExpressExpressAppViewControllertopic.aspx.
    public class SchedulerViewSwitchController : ViewController<ListView>
    {
        readonly SingleChoiceAction switchViewAction;
        public SchedulerViewSwitchController()
        {
            switchViewAction = new SingleChoiceAction(this, GetType().Name + ".SwitchViewAction", PredefinedCategory.RecordEdit) { Caption = "Ansicht wechseln" };
            // ItemIsMode with ShowItemsOnClick presents the six items as a drop-down of modes with
            // the selected one shown.
            switchViewAction.ItemType = SingleChoiceActionItemType.ItemIsMode;
            switchViewAction.ShowItemsOnClick = true;
            
            switchViewAction.Items.Add(new ChoiceActionItem("Tag", SchedulerViewType.Day));
            switchViewAction.Items.Add(new ChoiceActionItem("Arbeitswoche", SchedulerViewType.WorkWeek));
            switchViewAction.Items.Add(new ChoiceActionItem("Woche", SchedulerViewType.Week));
            switchViewAction.Items.Add(new ChoiceActionItem("Monat", SchedulerViewType.Month));
            switchViewAction.Items.Add(new ChoiceActionItem("Timeline", SchedulerViewType.Timeline));
            switchViewAction.Items.Add(new ChoiceActionItem("Gantt", SchedulerViewType.Gantt));
            switchViewAction.Execute += SwitchViewAction_Execute;
            Actions.Add(switchViewAction);
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            // The action is active only when the list view uses SchedulerListEditorRessources;
            // this key is just one activity reason, so other reasons can still deactivate it.
            switchViewAction.Active.SetItemValue("SchedulerViewSwitchController", View?.Editor is SchedulerListEditorRessources);
        }
        void SwitchViewAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            // Rechecks the editor type at execution; a missing item, or data that is not a
            // SchedulerViewType, leaves the view unchanged.
            if (View?.Editor is SchedulerListEditorRessources editor)
            {
                if (e.SelectedChoiceActionItem?.Data is SchedulerViewType viewType)
                {
                    editor.SwitchView(viewType);
                }
            }
        }

    }
}
