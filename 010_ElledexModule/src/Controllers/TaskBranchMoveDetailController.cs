/*
 * Watches the Branch property of the task in a detail view and, when a change would place the
 * task's files under a different root path, asks whether to move them now.
 * ObjectSpace_ObjectChanged filters the change, stores the old branch, both root paths and the six
 * index values, and defers AskAndMove. AskAndMove then either executes MoveFilesAction or restores
 * the stored values through Revert. MoveFilesAction_Execute checks the new path, resets the branch
 * and saves the view. It then passes the new branch and root path to TaskBranchMoveService while
 * editing is locked. Three flags keep these steps from re-entering each other and block closing
 * the view during a move.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Services;
using Elledex.Xpo.Persistent;
using System;
using System.ComponentModel;
using System.Linq;

namespace Elledex.Module.Controllers;

/// <summary>
/// Detailansicht eines Vorgangs: wird der Bereich geändert, fragt der
/// Controller, ob die Dateien in den Root-Pfad des neuen Bereichs verschoben
/// werden sollen. Bei 'Nein' wird der Bereich wieder zurückgesetzt.
/// </summary>
public abstract class TaskBranchMoveDetailController : BusinessObjectDetailViewController<Task>
{
    private const string MessageCaption = "Bereich ändern";

    /// <summary>
    /// Schlüssel im 'AllowEdit'-Container der View: genau dieser wird während
    /// des Verschiebens gesperrt und danach wieder entfernt (er kann nur hier
    /// gesetzt worden sein), alle anderen Gründe bleiben unberührt.
    /// </summary>
    private const string EditLockKey = "TaskBranchMoveDetailController";
    /// <summary>
    /// isReverting hides the change events caused by Revert's own assignments. isPending runs from
    /// detection until the prompt or the move ends, so a further Branch change meanwhile does not
    /// start a second prompt. isMoving is true while MoveFilesAction_Execute runs.
    /// </summary>
    private bool isReverting;
    private bool isPending;
    private bool isMoving;
    /// <summary>
    /// Captured by ObjectSpace_ObjectChanged for the prompt, the move and Revert; these values are
    /// not cleared afterwards, and the next detected change overwrites them.
    /// </summary>
    private Branch? oldBranch;
    private string? oldRootPath;
    private string? newRootPath;
    private IndexSnapshot? indexSnapshot;

    protected abstract bool Confirm(string message);

    public SimpleAction MoveFilesAction { get; }

    protected TaskBranchMoveDetailController()
    {
        MoveFilesAction = new SimpleAction(this, this.GetActionID("MoveFilesAction"), EditLockKey)
        {
            Caption = "Dateien in neuen Bereich verschieben",
            SelectionDependencyType = SelectionDependencyType.RequireSingleObject
        };
        MoveFilesAction.Execute += MoveFilesAction_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        // Den Wechsel des Bereichs sofort übernehmen, damit der Hinweis
        // direkt erscheint.
        if (View.FindItem(nameof(Task.Branch)) is PropertyEditor branchEditor)
        {
            branchEditor.ImmediatePostData = true;
        }

        ObjectSpace.ObjectChanged += ObjectSpace_ObjectChanged;
        View.QueryCanClose += View_QueryCanClose;
    }

    protected override void OnDeactivated()
    {
        ObjectSpace.ObjectChanged -= ObjectSpace_ObjectChanged;
        if (View is not null)
        {
            View.QueryCanClose -= View_QueryCanClose;
        }

        base.OnDeactivated();
    }

    // Solange die Dateien verschoben werden, kann die Ansicht nicht
    // geschlossen werden.
    private void View_QueryCanClose(object? sender, CancelEventArgs e)
    {
        if (!isMoving)
        {
            return;
        }

        // Cancelling here blocks every close attempt until the finally block of
        // MoveFilesAction_Execute clears isMoving.
        e.Cancel = true;
        Application.ShowInfoBox(
            "Die Dateien des Vorgangs werden noch verschoben. Er kann erst danach geschlossen werden.",
            MessageCaption);
    }

    private void ObjectSpace_ObjectChanged(object? sender, ObjectChangedEventArgs e)
    {
        // Only a real Branch change on the task currently shown goes on, and only outside Revert
        // with no prompt pending. For example, Revert's own assignment of oldBranch arrives with
        // isReverting true and is dropped.
        if (isReverting || isPending
            || e.PropertyName != nameof(Task.Branch)
            || e.Object is not Task task || task != CurrentObject)
        {
            return;
        }

        var oldBranch = e.OldValue as Branch;
        var newBranch = e.NewValue as Branch;
        if (oldBranch == newBranch)
        {
            return;
        }
        // Neue Vorgänge und Vorgänge ohne Dateien: nichts zu verschieben.
        if (ObjectSpace.IsNewObject(task)
            || !task.Entries.Any(x => x.File is not null))
        {
            return;
        }

        // Both root paths are normalized before the comparison. A branch without a root path
        // yields an empty string, and paths that differ only in letter case, such as 'D:\Daten\'
        // and 'd:\daten\', count as equal.
        string oldRootPath = NormalizeRootPath(
            FilePathOptions.GetRootPathFromTask(oldBranch, Application));
        string newRootPath = NormalizeRootPath(
            FilePathOptions.GetRootPathFromTask(newBranch, Application));
        if (string.Equals(oldRootPath, newRootPath,
                StringComparison.OrdinalIgnoreCase))
        {
            // Gleicher Root-Pfad: der Wert wird ohne Hinweis übernommen.
            return;
        }

        this.oldBranch = oldBranch;
        this.oldRootPath = oldRootPath;
        this.newRootPath = newRootPath;
        // The six index values are captured together with the branch so that Revert can restore
        // all of them along with the old branch.
        indexSnapshot = new(task.Index1, task.Index2, task.Index3,
            task.Index4, task.Index5, task.Index6);
        isPending = true;

        // The prompt runs later through RunInUIThread instead of inside the change notification;
        // isPending, already set above, drops further Branch changes until then.
        RunInUIThread(() => AskAndMove(task));
    }

    private static string NormalizeRootPath(string rootPath)
    {
        return rootPath.IsEmptyOrWhiteSpace() ? string.Empty
            : rootPath.EnsureEndsWith("\\");
    }

    private void AskAndMove(Task task)
    {
        try
        {
            // Ansicht geschlossen oder ein anderer Vorgang angezeigt: kein Hinweis.
            if (View is null || task != CurrentObject)
            {
                // isPending is cleared here because Revert, which would otherwise clear it, is not
                // reached on this path.
                isPending = false;
                return;
            }

            // Die Pfade werden nur angezeigt, wenn der Benutzer sie sehen
            // darf, sonst maskiert.
            bool canSeePaths = PathDisclosure.CanSeePaths(Application);

            MoveFilesAction.ConfirmationMessage =
                $"Der Bereich wurde von '{oldBranch?.Name}' nach '{task.Branch?.Name}' geändert." +
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"Sollen die Dateien dieses Vorgangs verschoben werden?" +
                $"{Environment.NewLine}" +
                $"Von: {PathDisclosure.MaskRootPath(oldRootPath, canSeePaths)}" +
                $"{Environment.NewLine}" +
                $"Nach: {PathDisclosure.MaskRootPath(newRootPath, canSeePaths)}" +
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"Der Vorgang wird dabei gespeichert, auch mit allen anderen offenen Änderungen.{Environment.NewLine}" +
                $"Bei 'Nein' wird der Bereich wieder zurückgesetzt.";
            // The move starts only when Confirm returns true and the action is active and enabled.
            // A disabled action is treated like 'No', and the branch is reset.
            if (Confirm(MoveFilesAction.GetFormattedConfirmationMessage())
                && MoveFilesAction.Active && MoveFilesAction.Enabled)
            {
                MoveFilesAction.DoExecute();
            }
            else
            {
                Revert(task);
            }
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application,
                "Beim Ändern des Bereichs ist ein Fehler aufgetreten.");
            // RevertSafe is used here so that a failing Revert reports its own error instead of
            // escaping the catch block.
            RevertSafe(task);
        }
    }

    /// <summary>
    /// This async void handler catches its own exceptions. It reads the task once at the start
    /// because CurrentObject can change across the awaits.
    /// </summary>
    private async void MoveFilesAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        Task task = CurrentObject;
        bool editLocked = false;
        isMoving = true;
        try
        {
            // Den neuen Bereich merken, bevor er zurückgesetzt wird.
            var newBranch = task.Branch;

            var moveService = Application.ServiceProvider.TaskBranchMoveService;
            if (!await moveService.IsRootPathAvailableAsync(newRootPath).ConfigureAwait(true))
            {
                Application.ShowInfoBox(
                    $"Der Pfad '{PathDisclosure.MaskRootPath(newRootPath, PathDisclosure.CanSeePaths(Application))}' ist nicht verfügbar. " +
                    $"Der Bereich wurde zurückgesetzt, es wurde nichts verschoben.",
                    MessageCaption);
                Revert(task);
                return;
            }

            // Vor dem Speichern zurücksetzen: den neuen Bereich setzt der
            // Dienst beim Verschieben.
            Revert(task);
            // Revert cleared isPending, so it is set again; Branch changes during the save and the
            // move are then ignored until the finally block.
            isPending = true;

            // A failed save returns with the branch already reset to the old value, nothing moved
            // and editing not locked.
            if (!SaveView())
            {
                return;
            }

            // Während des Verschiebens ist die Ansicht gesperrt.
            View.AllowEdit[EditLockKey] = false;
            editLocked = true;
            // The service gets the task key with the remembered new branch and root path, because
            // the task itself now holds the old branch again.
            await moveService.MoveAsync(new[] { task.Oid }, newBranch, newRootPath)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application,
                "Beim Verschieben der Dateien ist ein Fehler aufgetreten. Der Vorgang wurde nicht geändert.");
        }
        finally
        {
            isPending = false;
            isMoving = false;
            // The view is reloaded only after a move has actually started, so it shows the branch
            // and files as the service left them.
            if (editLocked && View is not null)
            {
                // Nur die eigene Sperre entfernen.
                View.AllowEdit.RemoveItem(EditLockKey);
                ReloadView();
            }
        }
    }

    /// <summary>
    /// Speichert offene Änderungen über die Speichern-Aktion. False, wenn
    /// nicht gespeichert werden konnte.
    /// </summary>
    private bool SaveView()
    {
        if (!ObjectSpace.IsModified)
        {
            return true;
        }

        var saveAction = Frame.GetController<ModificationsController>()?.SaveAction;
        if (saveAction is null || !saveAction.Active || !saveAction.Enabled)
        {
            Application.ShowInfoBox(
                "Der Vorgang konnte nicht gespeichert werden. Es wurde nichts verschoben.",
                MessageCaption);
            return false;
        }

        saveAction.DoExecute();
        // Success means the ObjectSpace is clean afterwards, so a save that ends without an
        // exception but leaves changes still returns false.
        return !ObjectSpace.IsModified;
    }

    private void RevertSafe(Task task)
    {
        try { Revert(task); }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application,
                "Der Bereich konnte nicht zurückgesetzt werden.");
        }
    }

    private void Revert(Task task)
    {
        // isReverting makes ObjectSpace_ObjectChanged ignore the assignments below. The finally
        // block also clears isPending, so after any Revert a new Branch change is detected again.
        isReverting = true;
        try
        {
            task.Branch = oldBranch;
            if (indexSnapshot is { } snapshot)
            {
                task.Index1 = snapshot.Index1;
                task.Index2 = snapshot.Index2;
                task.Index3 = snapshot.Index3;
                task.Index4 = snapshot.Index4;
                task.Index5 = snapshot.Index5;
                task.Index6 = snapshot.Index6;
            }
        }
        finally
        {
            isReverting = false;
            isPending = false;
        }
    }

    private void ReloadView()
    {
        try
        {
            // ObjectSpace.Refresh reloads the objects before View.Refresh redraws; errors are
            // reported without being rethrown.
            ObjectSpace.Refresh();
            View.Refresh();
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(Application,
                "Die Ansicht konnte nicht aktualisiert werden.");
        }
    }

    /// <summary>
    /// Holds the six possibly null index values of the task as they were when the branch change was
    /// detected.
    /// </summary>
    private record IndexSnapshot(
        Index1? Index1, Index2? Index2, Index3? Index3,
        Index4? Index4, Index5? Index5, Index6? Index6);
}
