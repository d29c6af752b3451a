/*
 * Extends the shared delete controller for the Windows UI. After task entries are deleted, it
 * offers to send their remaining files to the recycle bin.
 */
using System.Linq;
using Elledex.Extensions;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Extensions;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryDeleteControllerWin : TaskEntryDeleteController
    {
        public TaskEntryDeleteControllerWin()
        {
        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        /// <summary>
        /// Offers to remove the files of the deleted entries as well: after confirmation each file
        /// that still exists is moved to the recycle bin (so it can be restored). Entries without
        /// a file ask nothing.
        /// </summary>
        public override void DeleteActionExecuteAdditionalCheck(System.Collections.Generic.List<Elledex.Module.BusinessObjects.TaskEntry> entries, bool askAlwaysDelete)
        {
            // A null list yields null here. Blank paths and paths that no longer exist are
            // dropped. Distinct ignores case, so entries pointing at C:\Docs\A.pdf and
            // c:\docs\a.pdf produce one line in the question and one deletion.
            var files = entries?
                .Select(x => x.FilePath)
                .Where(x => x.IsNotEmptyOrWhiteSpace() && System.IO.File.Exists(x))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (files is null || files.Count == 0)
                return;

            // askAlwaysDelete only changes the wording: it adds AUCH (also) to the question.
            string question = askAlwaysDelete ? "Soll(en) die Datei(en) AUCH gelöscht werden?" : "Soll(en) die Datei(en) gelöscht werden?";
            // The message lists every path on its own line below a blank line. Any answer other
            // than Yes leaves all files in place.
            if ($"{question}{System.Environment.NewLine}{System.Environment.NewLine}{string.Join(System.Environment.NewLine, files)}".ShowMsgBox(System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                return;

            foreach (var file in files)
            {
                try
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                }
                catch (System.Exception ex)
                {
                    // A failure on one file is logged with its path, and the loop continues with
                    // the remaining files.
                    ex.Save($"Datei konnte nicht gelöscht werden: {file}");
                }
            }
        }
    }
}
