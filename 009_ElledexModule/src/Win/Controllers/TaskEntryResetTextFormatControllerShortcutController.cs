/*
 * Reuses the inherited text-format reset action unchanged and only binds it to Ctrl+R for the
 * Windows client. The lifecycle overrides just call the base class.
 */
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Office;
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryResetTextFormatControllerShortcutController : TaskEntryResetTextFormatController
    {
        public TaskEntryResetTextFormatControllerShortcutController()
        {
            // Casting Keys.Control | Keys.R to the WinForms Shortcut enum and calling ToString
            // yields the enum member name, CtrlR, as the shortcut text.
            ResetTextFormat.Shortcut = ((Shortcut)(Keys.Control | Keys.R)).ToString();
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
