/*
 * Relabels the extra sign-in actions on the logon window and adds a hidden double-click gesture to
 * its user name box. The ViewChanged handler unsubscribes itself on its first call, so only the
 * first view shown after activation is examined. When that view is the logon detail view, the
 * actions with ids EntraID and Windows get new captions. The user name TextEdit also gets a
 * double-click handler that writes the update-flag file.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Editors;
using Elledex.Extensions;
using Elledex.UserProperties.Module.Win;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace Elledex.Module.Win.Controllers {
    public class AdditionalLogonActionsCustomizationController : WindowController {
        /// <summary>
        /// Static, so the id lookup is shared by all instances of this controller and repeated only
        /// while the stored value is still empty.
        /// </summary>
        static string viewIDLogon;
        private bool userNameDoubleClicked = false;

        protected override void OnActivated() {
            base.OnActivated();
            Frame.ViewChanged += Frame_ViewChanged;
        }

        protected override void OnDeactivated() {
            Frame.ViewChanged -= Frame_ViewChanged;
            base.OnDeactivated();
        }

        private void Frame_ViewChanged(object sender, ViewChangedEventArgs e) {
            Frame.ViewChanged -= Frame_ViewChanged;

            if(viewIDLogon.IsEmptyOrWhiteSpace())
                viewIDLogon = Application.FindDetailViewId(typeof( AuthenticationStandardLogonParameters));

            if(Frame.View.Id == viewIDLogon) {
                var logonActionsController = Frame.GetController<AdditionalLogonActionsController>();

                if(logonActionsController != null) {
                    var act = logonActionsController.Actions.FirstOrDefault(a => a.Id == "EntraID");
                    if(act != null) {
                        act.Caption = "Azure";
                        act.ImageName = "Azure";
                        act.ToolTip = "Anmelden mit Azure";
                    }

                    act = logonActionsController.Actions.FirstOrDefault(a => a.Id == "Windows");
                    if(act != null) {
                        act.Caption = "Windows";
                    }
                }
                // Each as-cast gives null if the view is not a DetailView, lacks a UserName item,
                // uses another editor or has no TextEdit control yet; in those cases no handler is
                // attached.
                var u = ((Frame.View as DetailView)?.FindItem("UserName") as StringPropertyEditor)?.Control as TextEdit;
                if(u != null) {
                    // The first double-click only sets userNameDoubleClicked; each later one writes the empty
                    // update-flag file and shows a confirmation toast.
                    u.MouseDoubleClick += (s, e) => {
                        if(userNameDoubleClicked) {
                            File.WriteAllText(UserPropertiesWinModule.GetUpdateDBFilePath(), string.Empty);
                            Application.ShowToastMsg("Updateflag gesetzt!", InformationType.Success);
                        }
                        userNameDoubleClicked = true;
                    };
                }
            }
        }
    }


}
