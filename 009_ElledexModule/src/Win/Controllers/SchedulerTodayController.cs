using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Scheduler.Win;

namespace Elledex.Module.Win.Controllers
{
    // For more typical usage scenarios, be sure to check out https://documentation.devexpress.com/eXpressAppFramework/clsDevExpressExpressAppViewControllertopic.aspx.
    public class SchedulerTodayController : ViewController<ListView>
    {
        public SchedulerTodayController()
        {
            // Target required Views (via the TargetXXX properties) and create their Actions.
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            if (View.Editor is SchedulerListEditor editor)
            {
                // The scheduler opens at 7:00 today, for example today 00:00 plus 7 hours; nothing
                // is set when there is no SchedulerControl.
                editor.SchedulerControl?.Start = System.DateTime.Today.AddHours(7);
            }
        }
    }

}
