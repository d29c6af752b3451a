/*
 * Watches the object space of activity views and shows a toast whenever either cost rate of an
 * activity is edited. The handler is attached on activation and detached on deactivation, so only
 * changes made while the view is active raise the notice.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    public class ActivitySaveWarningController : BusinessObjectViewController<Activity>
    {
        public ActivitySaveWarningController() { }

        protected override void OnActivated()
        {
            base.OnActivated();

            ObjectSpace.ObjectChanged += ObjectSpace_ObjectChanged;
        }

        protected override void OnDeactivated()
        {
            ObjectSpace.ObjectChanged -= ObjectSpace_ObjectChanged;

            base.OnDeactivated();
        }

        private void ObjectSpace_ObjectChanged(object sender, ObjectChangedEventArgs e)
        {
            // The event fires for every property change in the space, so the object and the
            // property name are both filtered.
            if (e.Object is Activity activity)
            {
                if (e.PropertyName == nameof(Activity.CostRate) ||
                    e.PropertyName == nameof(Activity.CostRateIntern))
                {
                    // The German notice says that existing time records are not updated and should
                    // be changed through mass editing if wanted.
                    Application.ShowToastMsg("Hinweis:\nÄnderungen an bereits bestehenden Zeitnachweisen werden NICHT vorgenommen!\n\nÄndern Sie diese bitte über die Massenbearbeitung, wenn erwünscht.");
                }
            }
        }
    }
}
