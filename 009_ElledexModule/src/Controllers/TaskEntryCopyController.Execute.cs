using System;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Controllers
{
    public partial class TaskEntryCopyController
    {
        /// <summary>
        /// Duplicates the selected entries into their own task, each with its own copy of the file,
        /// saves them in a separate object space and reloads the entries list.
        /// </summary>
        private void TaskEntryCopy_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                var entries = e.SelectedObjects.OfType<TaskEntry>().ToList();
                if (entries.Count == 0)
                    return;

                using (var os = Application.CreateObjectSpace(typeof(TaskEntry)))
                {
                    foreach (var entry in entries)
                    {
                        var source = os.GetObject(entry);
                        // Entries not yet saved have no task in the database to copy into.
                        if (source?.Task is null)
                            continue;
                        source.CreateCopiedEntry(os, source.Task);
                    }
                    os.CommitChanges();
                }

                (Frame.GetMasterFrame() ?? Frame).RefreshTaskEntriesCollection();
            }
            catch (Exception ex)
            {
                ex.ShowWithoutThrowException(Application, "Die Einträge konnten nicht kopiert werden.");
            }
        }
    }
}
