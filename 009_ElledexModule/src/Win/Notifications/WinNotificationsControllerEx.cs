/*
 * Shows notification views in a new window and makes each button of the detail view's layout close
 * that window. The window stays open while the current user still has task notifications whose
 * alarm time has passed.
 */
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.Layout;
using DevExpress.ExpressApp.Win.Templates.ActionContainers;
using DevExpress.ExpressApp.Notifications;
using DevExpress.Persistent.Base.Notifications;
using DevExpress.ExpressApp.Notifications.Win;
using Elledex.Module.BusinessObjects;
using DevExpress.XtraBars.ToastNotifications;
using DevExpress.XtraEditors;

namespace Elledex.Module.Win.Notifications
{
    public  class WinNotificationsControllerEx: WinNotificationsController
    {
        public WinNotificationsControllerEx()
        {
        }

        protected override void ShowNotificationViewCore(ShowViewParameters showViewParameters)
        {

            // Diese Funktion, um die Buttons des XafLayoutControl zu finden
            IEnumerable<SimpleButton>? FindButtons(XafLayoutControl l) {
                // Only buttons that sit directly in ButtonsContainer children of the layout are
                // found; nested containers are not searched.
                return l.Controls.OfType<ButtonsContainer>()
                    .SelectMany(f => f.Controls.OfType<SimpleButton>());
            }

            showViewParameters.TargetWindow = TargetWindow.NewWindow;
            base.ShowNotificationViewCore(showViewParameters);
            // Only a detail view whose control is an XafLayoutControl gets the extra handlers;
            // other views are shown unchanged.
            if (showViewParameters.CreatedView is DetailView detail)
            {
                if (detail.Control is XafLayoutControl layout)
                {
                    var buttons = FindButtons(layout);
                    buttons?.ToList()
                        .ForEach(btn =>{
                            btn.Click += (s, e) => {
                                // A fresh object space counts the current user's TaskNotification
                                // objects whose AlarmTime is already past. One or more keeps the
                                // window open.
                                using (var os = Application.CreateObjectSpace(typeof(TaskNotification)))
                                    if (os.GetObjectsCount(typeof(TaskNotification), CriteriaOperator.Parse("[AlarmTime] < Now() AND [User.Oid] = CurrentUserId()")) > 0)
                                        return;
                                // If the layout is no longer inside a form, FindForm gives null
                                // and nothing is closed.
                                layout.FindForm()?.Close();
                            };
                        });
                }
                
            }
             
        }
         
    }
}
