/*
 * Makes CSV exports from list views use semicolons and raw values. When the frame's
 * ExportController raises CustomExport for a CSV target, the handler replaces the event's export
 * options. It subscribes on activation and unsubscribes on deactivation from the controller
 * instance it stored.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.XtraPrinting;

namespace Elledex.Module.Win.Controllers.BugFixes
{
    public class CustomExportCSVController : ViewController<ListView>
    {
        private ExportController? exportController;

        protected override void OnActivated()
        {
            base.OnActivated();

            exportController = Frame.GetController<ExportController>();

            // Null-conditional: if the frame has no ExportController, CSV exports keep their
            // default options.
            exportController?.CustomExport += ExportController_CustomExport;
        }

        protected override void OnDeactivated()
        {
            exportController?.CustomExport -= ExportController_CustomExport;

            base.OnDeactivated();
        }

        private void ExportController_CustomExport(object? sender, CustomExportEventArgs e)
        {
            if (e.ExportTarget == DevExpress.XtraPrinting.ExportTarget.Csv)
            {
                // TextExportMode.Value writes cell values instead of display text. Other export
                // targets are left unchanged.
                e.ExportOptions = new CsvExportOptionsEx { TextExportMode = TextExportMode.Value, Separator = ";" };
            }
        }
    }
}
