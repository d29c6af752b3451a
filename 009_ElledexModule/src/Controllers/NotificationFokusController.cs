/*
 * Brings the window showing a notification's detail view to the front once its controls exist.
 * Nothing happens if the template is not a Form.
 */
using DevExpress.ExpressApp.Notifications;
using Elledex.Module.Controllers.BaseControllers;
using System.Windows.Forms;

namespace Elledex.Module.Controllers
{
    public class NotificationFokusController : BusinessObjectDetailViewController<NotificationsObject>
    {
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            (Frame?.Template as Form)?.Activate();
        }
    }
}
