/*
 * Asks the user for a target folder before model differences are exported. A save dialog opens on
 * the desktop with a preset file name. Only the folder of the chosen path is kept, as
 * ExportedModelDifferencesPath, and the file name itself is ignored.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Elledex.Module.Controllers
{
    public class ModelExportDifferencesController : ModelDifferenceViewController
    {
        public ModelExportDifferencesController() : base()
        {
            this.ExportModelDifferencesAction.Executing += ExportModelDifferencesAction_Executing;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            this.ExportModelDifferencesAction.Executing -= ExportModelDifferencesAction_Executing;
            // Removing the handler before adding it keeps exactly one attached, even though the
            // constructor already attached it.
            this.ExportModelDifferencesAction.Executing += ExportModelDifferencesAction_Executing;
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            // The handler is detached on deactivation and attached again on activation, so a reused
            // controller instance still asks for a folder.
            this.ExportModelDifferencesAction.Executing -= ExportModelDifferencesAction_Executing;
        }

        private void ExportModelDifferencesAction_Executing(object sender, CancelEventArgs e)
        {
            var FileName = "Hier speichern";
            var dlg = new SaveFileDialog { FileName = FileName };
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // On cancel the path stays as it was, and the export still proceeds because e.Cancel
            // is never set.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                ExportedModelDifferencesPath = Path.GetDirectoryName(dlg.FileName);
            }

        }
    }
}
