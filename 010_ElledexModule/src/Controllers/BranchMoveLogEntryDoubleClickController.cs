/*
 * Both controllers route a double-click in a log list, for either entry type, to the shared
 * opener. The opener loads the task by the oid stored in the row and shows its detail view instead
 * of the log entry.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    /// <summary>
    /// Doppelklick in der Protokoll-Liste öffnet den zugehörigen Vorgang.
    /// </summary>
    public class BranchMoveLogEntryDoubleClickController : DoubleClickController<BranchMoveLogEntry>
    {
        protected override void CustomProcessSelectedItem(object? sender, CustomProcessListViewSelectedItemEventArgs e)
        {
            // CurrentObject may be null; the opener then treats the oid as missing and does
            // nothing visible.
            BranchMoveLogTaskOpener.Open(Application, CurrentObject?.TaskOid, e);
        }
    }

    public class BranchMoveLogLinkedEntryDoubleClickController : DoubleClickController<BranchMoveLogLinkedEntry>
    {
        protected override void CustomProcessSelectedItem(object? sender, CustomProcessListViewSelectedItemEventArgs e)
        {
            BranchMoveLogTaskOpener.Open(Application, CurrentObject?.TaskOid, e);
        }
    }

    /// <summary>
    /// Shared by both double-click controllers so both entry types open tasks the same way.
    /// </summary>
    internal static class BranchMoveLogTaskOpener
    {
        private const string MessageCaption = "Protokoll - Bereich ändern";

        /// <summary>
        /// Öffnet den Vorgang über den in der Protokoll-Zeile gespeicherten Oid.
        /// </summary>
        public static void Open(XafApplication application, System.Guid? taskOid, CustomProcessListViewSelectedItemEventArgs e)
        {
            // Marked handled first, so the default processing never opens the read-only log entry
            // itself, even when no task can be shown.
            e.Handled = true;

            // Rows without a task oid, whether null or Guid.Empty, are ignored silently.
            if (taskOid is null || taskOid == System.Guid.Empty)
            {
                return;
            }

            // A fresh object space for Task is used for the lookup.
            using var objectSpace = application.CreateObjectSpace(typeof(Elledex.Module.BusinessObjects.Task));
            Elledex.Module.BusinessObjects.Task? task = objectSpace.GetObjectByKey<Elledex.Module.BusinessObjects.Task>(taskOid.Value);
            // A null result covers a deleted task or one the user may not read; the user is told
            // and nothing opens.
            if (task is null)
            {
                application.ShowInfoBox("Der Vorgang wurde nicht gefunden (gelöscht oder keine Berechtigung).", MessageCaption);
                return;
            }

            application.CreateDetailView(task, e.InnerArgs);
        }
    }
}
