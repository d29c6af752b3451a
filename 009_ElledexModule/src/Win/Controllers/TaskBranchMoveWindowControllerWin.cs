/*
 * Keeps the main window open while the task branch-move service reports that it is running, and
 * shows an info box instead of closing.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win;
using DevExpress.XtraEditors;
using Elledex.Extensions;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Services;
using Elledex.Module.Win.Controllers.BaseControllers;
using System.ComponentModel;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers
{
    public class TaskBranchMoveWindowControllerWin : WinWindowControllerBase
    {

        public TaskBranchMoveWindowControllerWin() : base()
        {
            TargetWindowType = WindowType.Main;
        }

        protected override void OnWindowClosing(object sender, CancelEventArgs e)
        {
            base.OnWindowClosing(sender, e);
            // Inactive controllers and windows other than the main one leave the close untouched.
            if (!Active || !Window.IsMain)
            {
                return;
            }

            // A missing provider or service counts as not running, so the window closes normally.
            if (Application?.ServiceProvider?.TaskBranchMoveService?.IsRunning != true)
            {
                return; // nichts zu tun
            }
            // Only user closes and Application.Exit calls are cancelled; other close reasons, and
            // event args that are not FormClosingEventArgs, go through.
            if (e is FormClosingEventArgs f && f.CloseReason is CloseReason.UserClosing or CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;

                Application.ShowInfoBox("Der Bereich von Vorgängen wird gerade geändert. Elledex kann erst nach Abschluss beendet werden.", "Bereich ändern");
            }
        }
    }
}
