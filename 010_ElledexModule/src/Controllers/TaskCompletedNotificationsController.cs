using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Services;
using System.Collections.Generic;
using System.Linq;

namespace Elledex.Module.Controllers;

/// <summary>
/// Knüpft das Aufräumen erledigter Vorgänge (<see cref="TaskNotificationCleanup"/>)
/// an die UI: erkennt, welche Vorgänge gerade auf „Erledigt" gesetzt wurden, und entfernt nach dem
/// Speichern deren Erinnerungen aus XAF Notifications – nach Rückfrage und nur die des
/// angemeldeten Nutzers (fremde bleiben stehen).
/// </summary>
public class TaskCompletedNotificationsController : ObjectViewController<ObjectView, Task>
{
    private const string Caption = "Erinnerungen";

    /// <summary>
    /// Holds the Oids of tasks set to completed since the last commit; a set, so setting the status
    /// several times adds a task only once.
    /// </summary>
    private readonly HashSet<System.Guid> completedTaskOids = new HashSet<System.Guid>();

    protected override void OnActivated()
    {
        base.OnActivated();
        ObjectSpace.ObjectChanged += ObjectSpace_ObjectChanged;
        ObjectSpace.Committing += ObjectSpace_Committing;
        ObjectSpace.Committed += ObjectSpace_Committed;
        ObjectSpace.RollingBack += ObjectSpace_RollingBack;
    }

    protected override void OnDeactivated()
    {
        ObjectSpace.ObjectChanged -= ObjectSpace_ObjectChanged;
        ObjectSpace.Committing -= ObjectSpace_Committing;
        ObjectSpace.Committed -= ObjectSpace_Committed;
        ObjectSpace.RollingBack -= ObjectSpace_RollingBack;
        completedTaskOids.Clear();
        base.OnDeactivated();
    }

    /// <summary>Registriert einen gerade auf „Erledigt" gesetzten Vorgang.</summary>
    private void ObjectSpace_ObjectChanged(object sender, ObjectChangedEventArgs e)
    {
        // Only a change of Status to Completed counts; setting the status back afterwards is not
        // seen here and is handled by the check before commit.
        if (e.Object is Task task && e.PropertyName == nameof(Task.Status)
            && task.Status == TaskStatus.Completed)
        {
            completedTaskOids.Add(task.Oid);
        }
    }

    /// <summary>
    /// Gleicht die Merkliste vor jedem Commit mit den tatsächlich geänderten Objekten ab. Ein
    /// „Erledigt" kann vom Nutzer wieder zurückgenommen werden, bevor gespeichert wird, und wird
    /// dadurch nicht als erledigt gezählt.
    /// </summary>
    private void ObjectSpace_Committing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (completedTaskOids.Count == 0) return;

        // Deleted tasks and tasks whose status is no longer Completed drop out, so only tasks
        // saved as completed reach the dialog after the commit.
        var stillCompleted = ObjectSpace.ModifiedObjects
            .OfType<Task>()
            .Where(x => !ObjectSpace.IsDeletedObject(x) && x.Status == TaskStatus.Completed)
            .Select(x => x.Oid)
            .ToHashSet();
        completedTaskOids.IntersectWith(stillCompleted);
    }

    private void ObjectSpace_RollingBack(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Beim Abbruch ist nichts committet worden – die Markierungen wären Geister.
        completedTaskOids.Clear();
    }

    private async void ObjectSpace_Committed(object sender, System.EventArgs e)
    {
        if (completedTaskOids.Count == 0) return;

        // The set is copied and cleared before the first await, so a commit during the open dialog
        // starts from an empty list and no task is asked about twice.
        List<System.Guid> taskOids = [.. completedTaskOids];
        completedTaskOids.Clear();

        try
        {
            // Without a Guid user id nothing is counted or deleted; the marks are already cleared
            // at this point.
            if (Application.Security?.UserId is not System.Guid currentUserId) return;

            // Zählen auf einem frischen ObjectSpace: vorhersehbares Datenbild, keine Verfolgungskosten.
            int ownCount;
            using (var countSpace = Application.CreateObjectSpace(typeof(TaskNotification)))
            {
                // Only the current user's reminders are counted, so the dialog numbers match what
                // DeleteOwn removes.
                ownCount = TaskNotificationCleanup.CountOwn(countSpace, taskOids, currentUserId);
            }
            if (ownCount == 0) return; // Keine eigenen Erinnerungen – nichts zu tun, kein Dialog.

            string taskWording = taskOids.Count == 1
                ? "Der Vorgang ist erledigt"
                : $"{taskOids.Count} Vorgänge sind erledigt";
            string reminderWording = ownCount == 1 ? "eine eigene Erinnerung" : $"{ownCount} eigene Erinnerungen";
            string question = $"{taskWording}. Sie haben dazu noch {reminderWording}."
                + $"{System.Environment.NewLine}{System.Environment.NewLine}"
                + "Sollen künftige Erinnerungen geschlossen werden?"
                + $"{System.Environment.NewLine}"
                + "Erinnerungen anderer Benutzer bleiben erhalten.";

            // A decline leaves every reminder in place; the tasks are not offered again because
            // the list was cleared.
            if (!await Application.GetUserChoiceAsync(question, Caption)) return;

            using (var deleteSpace = Application.CreateObjectSpace(typeof(TaskNotification)))
            {
                TaskNotificationCleanup.DeleteOwn(deleteSpace, taskOids, currentUserId);
            }
            // Glocken-Zustand des angemeldeten Nutzers aktualisieren.
            Application.Modules.FindModule<DevExpress.ExpressApp.Notifications.NotificationsModule>()
                ?.NotificationsService?.Refresh();
        }
        catch (System.Exception ex)
        {
            // The handler is async void, so an exception here would otherwise go unobserved; it is
            // shown instead of rethrown.
            ex.ShowWithoutThrowException(Application, "");
        }
    }
}
