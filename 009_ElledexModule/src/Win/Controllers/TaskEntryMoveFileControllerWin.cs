/*
 * Moves or renames the files of the selected task entries, one entry after another. For each
 * entry, path options are computed on a worker task and the user edits them in
 * GetMoveOptionsFromCollections. Only an accepted result is applied, through ResetOldFilePath,
 * RenameForFPOAsync and SetFilePath.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win.Templates;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.Win.Extensions;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryMoveFileControllerWin : NestedTaskEntryFileControllerBaseWin
    {
        private SimpleAction MoveFile;
        public TaskEntryMoveFileControllerWin()
        {
            MoveFile = new SimpleAction(this, this.GetActionID(nameof(MoveFile)), PredefinedCategory.Edit)
            {
                Caption = "Verschieben / Umbenennen",
                ToolTip = "Markierte(s) Dokument(e) verschieben / umbenennen",
                ImageName = "Open2",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects,
            };
            MoveFile.Execute += MoveFile_Execute;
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

        private async void MoveFile_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            // Ensures the notice that subjects inside Word and Excel files stay unchanged appears
            // at most once per run, however many such entries are selected.
            bool warningShown = false;
            foreach (var firstentry in e.SelectedObjects.Cast<TaskEntry>())
            {
                if (!warningShown && firstentry.Type.EqualsAny(EntryType.Excel, EntryType.Word))
                {
                    warningShown = true;
                    Application.ShowInfoBox("Der Betreff innerhalb von Word und Excel-Dateien wird NICHT geändert. Bitte ändern Sie diesen manuell!");
                }
                // The subject comes from ObjectSpace.GetSubjectForTargetedEntry and is passed in
                // so the options are built off the UI thread.
                var fpo = await Task<FilePathOptions>.Factory.StartNew(() => firstentry.GetFilePathOptionsForSingleOrMultiValue(ObjectSpace.GetSubjectForTargetedEntry(firstentry)));
                var selected = fpo;
                selected = selected.GetMoveOptionsFromCollections(Application, ObjectSpace, true, true);
                // A null or disposed result skips only this entry, and the loop moves on to the
                // next one.
                if (selected.IsNotNullOrDisposed())
                {
                    // The accepted options are copied into a new FilePathOptions before the old
                    // path is reset and the rename runs. SetFilePath runs only after the awaited
                    // rename finishes.
                    var selectedfpo = new FilePathOptions(selected);
                    await Task.Factory.StartNew(() => firstentry.ResetOldFilePath(ObjectSpace.GetObjectsQuery<TaskEntry>()));
                    await StaticFilePathOptionsExtensions.RenameForFPOAsync(firstentry, selectedfpo);
                    firstentry.SetFilePath();
                }
            }
        }

    }
}
