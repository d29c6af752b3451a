using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Controllers {
    public partial class TaskEntryToOtherTaskController {
        /// <summary>
        /// Accept handler of the task lookup window: the chosen task receives the current entry in
        /// the way the dialog controller's Tag names (move, copy or link).
        /// </summary>
        private void TaskEntryToOtherTask_Execute(object sender, DialogControllerAcceptingEventArgs e) {
            var targetTask = e.AcceptActionArgs?.CurrentObject as Task;
            var action = (sender as DialogController)?.Tag as TaskEntryAction?;
            ProcessEntry(targetTask?.Oid, action);
        }

        /// <summary>
        /// Moves, copies or links the current entry to the task with the given Oid, in an object
        /// space of its own that is committed at the end; the entries list is reloaded afterwards.
        /// Without a task, an action or a saved current entry nothing happens. Moving or linking
        /// into the entry's own task does nothing either.
        /// </summary>
        private void ProcessEntry(Guid? targetTaskOid, TaskEntryAction? action) {
            if(targetTaskOid is null || action is null || CurrentObject is null) {
                return;
            }
            try {
                using(var os = Application.CreateObjectSpace(typeof(TaskEntry))) {
                    var entry = os.GetObject(CurrentObject);
                    var target = os.GetObjectByKey<Task>(targetTaskOid.Value);
                    if(entry is null || target is null) {
                        return;
                    }
                    var sameTask = entry.Task?.Oid == target.Oid;
                    switch(action.Value) {
                        case TaskEntryAction.Move:
                            if(sameTask) {
                                return;
                            }
                            entry.Task?.Entries.Remove(entry);
                            target.Entries.Add(entry);
                            break;
                        case TaskEntryAction.Copy:
                            entry.CreateCopiedEntry(os, target);
                            break;
                        case TaskEntryAction.Link:
                            if(sameTask || entry.File is null) {
                                return;
                            }
                            entry.CreateLinkedEntry(os, target);
                            break;
                    }
                    os.CommitChanges();
                }
                (Frame.GetMasterFrame() ?? Frame).RefreshTaskEntriesCollection();
            } catch(Exception ex) {
                ex.ShowWithoutThrowException(Application, "Der Eintrag konnte nicht in den anderen Vorgang übernommen werden.");
            }
        }
    }
}
