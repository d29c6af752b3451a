/*
 * Replaces the built-in print behaviour for Task detail views. On activation, the page setup and
 * print actions are switched off under one key, and any error is ignored. Both custom print
 * preview and custom print defer to ShowStatusmailInPreview, whose result sets Handled.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Core;
using DevExpress.ExpressApp.Win.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System.Threading.Tasks;

namespace Elledex.Module.Controllers
{
    public partial class PrintingControllerWin : DevExpress.ExpressApp.Win.SystemModule.PrintingController
    {
        public PrintingControllerWin() : base()
        {
            this.TargetObjectType = typeof(BusinessObjects.Task);
            this.TargetViewType = DevExpress.ExpressApp.ViewType.DetailView;
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            try
            {
                new ActionList { this.PageSetupAction, this.PrintAction }.SetActiveForKey(false, "Override via TaskPrintController");
            }
            catch { }
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        protected override void OnCustomShowPrintPreview(CustomShowPrintPreviewEventArgs args)
        {
            // When the result is true the base preview is skipped, and when it is false the
            // default preview still runs.
            args.Handled = ShowStatusmailInPreview();
        }

        protected override void OnCustomPrint(CustomPrintEventArgs args)
        {
            // Printing takes the same path as the preview, so both end in the same result.
            args.Handled = ShowStatusmailInPreview();
        }

    }
}
