/*
 * Changes the branch of a set of contacts and, if the user chooses, moves their tasks and files
 * with them. The work runs in four steps: a yes/no prompt with task counts, then an options dialog
 * whose Accept button stays disabled until a task scope is picked, then validation plus a
 * confirmation text, and finally the run in MoveCoreAsync. The actual branch and task work is done
 * by ContactBranchMover and MoveService. A summary box is shown only for the cases ShowSummary
 * picks. The base class gets the texts and the list view id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Services;
using static Elledex.Extensions.XafApplicationExtensions;

namespace Elledex.Module.Controllers;

/// <summary>
/// Ändert den Bereich von (gefilterten) Kontakten und auf Wunsch ihrer Vorgänge – samt Dateien. Die Logik liegt in <see cref="ContactBranchMover"/>.
/// </summary>
public abstract class ContactBranchMoveController : BranchMoveControllerBase<Contact>
{
#pragma warning disable IDE0290 // Es soll eine Abhängigkeit injiziert werden
    protected ContactBranchMoveController() : base(new BranchMoveTexts(
        MoveItemCaption: "Bereich der Kontakte ändern …",
        ActionToolTip: "Ändert den Bereich der markierten (sonst der gefilterten) Kontakte und auf Wunsch den ihrer Vorgänge, zeigt das Protokoll",
        MoveItemToolTip: "Ändert den Bereich der markierten (sonst der gefilterten) Kontakte und auf Wunsch den ihrer Vorgänge samt Dateien",
        MessageCaption: "Bereich der Kontakte ändern",
        CloseMessage: "Der Bereich der Kontakte wird noch geändert. Die Liste kann erst danach geschlossen werden."), "Contact_ListView")
    {
    }
#pragma warning restore IDE0290 // Es soll eine Abhängigkeit injiziert werden

    /// <summary>
    /// Each read builds a new ContactBranchMover, so callers that need one instance for several
    /// calls copy it into a local first.
    /// </summary>
    private ContactBranchMover Mover => new(Application, 500);
    protected override async Task StartMoveToBranchAsync()
    {
        // The contact ids are fetched once here and passed down unchanged to the dialog, the
        // validation and the run, so every later step works on the same set.
        var contactOids = GetTargetOids();
        var mover = Mover;
        // Completed and open tasks are counted separately so the prompt can show both parts. The
        // prompt calls the sum an upper bound ("höchstens"). For example, 3 completed and 5 open
        // gives "höchstens 8 (erledigt: 3, offen: 5)".
        var completedCount = mover.CountTasks(contactOids, ContactTaskScope.CompletedOnly);
        var openCount = mover.CountTasks(contactOids, ContactTaskScope.OpenOnly);
        var nl = Environment.NewLine;
        var question = $"Der Bereich von Kontakten wird geändert.{nl}{nl}" +
            $"Gewählt: {contactOids.Count} {(contactOids.Count == 1 ? "Kontakt" : "Kontakte")}{nl}" +
            $"Vorgänge dieser Kontakte: höchstens {completedCount + openCount} (erledigt: {completedCount}, offen: {openCount}). Im nächsten Schritt wählen Sie, welche davon mitgeändert werden.{nl}{nl}" +
            $"Bitte beachten:{nl}" +
            $"- Bei Vorgängen werden deren Dateien in den Root-Pfad des neuen Bereichs verschoben und die Originale gelöscht. Ein automatisches Rückgängig gibt es nicht.{nl}" +
            $"- Sie brauchen Schreibrechte auf Kontakte, Vorgänge und die Root-Ordner.{nl}" +
            $"- Beenden Sie Elledex nicht vor der Abschlussmeldung.{nl}{nl}" +
            "Fortfahren?";
        // If the user declines, nothing is changed and no dialog opens.
        var confirmed = await MessagingService.GetUserChoiceAsync(question, MessageCaption);
        if (confirmed) ShowMoveToBranchDialog(contactOids, completedCount, openCount);
    }

    /// <summary>Zeigt den Dialog (Bereich, Umfang der Vorgänge) und startet die Ausführung.</summary>
    private void ShowMoveToBranchDialog(IReadOnlyList<Guid> contactOids, int completedCount, int openCount)
    {
        // The counts are copied onto the options object so the dialog and the confirmation text
        // can show them without counting again.
        var (dialogView, options) = CreateOptionsView<ContactBranchMoveOptions>();
        options.ContactCount = contactOids.Count;
        options.CompletedTaskCount = completedCount;
        options.OpenTaskCount = openCount;
        var dialog = CreateDialogController();
        // Accept starts out disabled under the key "VorgängeNichtGewählt". The handler below sets
        // the same key from TaskScope.HasValue, so choosing a scope enables Accept and clearing it
        // back to null disables it again.
        dialog.AcceptAction.Enabled.SetItemValue("VorgängeNichtGewählt", false);
        options.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ContactBranchMoveOptions.TaskScope))
                dialog.AcceptAction.Enabled.SetItemValue("VorgängeNichtGewählt", options.TaskScope.HasValue);
        };

        // Three callbacks go to AttachConfirmation: the validation, the confirmation text, and the
        // run, which wraps MoveCoreAsync in RunMoveAsync.
        AttachConfirmation(dialog, () => ValidateOptions(options), () => BuildConfirmationText(options), () => RunMoveAsync(() => MoveCoreAsync(options, contactOids)));
        ShowDialog(dialogView, dialog);
    }

    private static string BuildConfirmationText(ContactBranchMoveOptions options)
    {
        var nl = Environment.NewLine;
        // A null scope is treated like None, so the last arm covers both "nothing chosen" and "no
        // tasks".
        var details = (options.TaskScope ?? ContactTaskScope.None) switch
        {
            ContactTaskScope.CompletedOnly => $"Nur erledigte Vorgänge ({options.TaskCount})",
            ContactTaskScope.OpenOnly => $"Nur offene Vorgänge ({options.TaskCount})",
            ContactTaskScope.AllTasks => $"Alle Vorgänge ({options.TaskCount}, erledigte und offene)",
            _ => "Keine Vorgänge, nur der Bereich der Kontakte ändert sich"
        };
        // A null branch makes the left side null, and null != false is true, so both a missing
        // branch and a blank name give "ohne Bereich". Only a non-blank name is shown in quotes.
        var branchText = options.Branch?.Name.IsEmptyOrWhiteSpace() != false ? "ohne Bereich" : $"'{options.Branch!.Name}'";
        var text = $"Folgendes wird jetzt ausgeführt:{nl}{nl}" +
            $"Kontakte: {options.ContactCount} erhalten den Bereich {branchText}{nl}" +
            $"Vorgänge: {details}{nl}";
        // The file line is added only when tasks are moved, because files are moved only together
        // with their tasks.
        if ((options.TaskScope ?? ContactTaskScope.None)!=ContactTaskScope.None)
            text += $"Dateien: Die Dateien dieser Vorgänge werden in den Root-Pfad '{options.RootPath}' verschoben, die Originale gelöscht. Dateien, die nicht verschoben werden können, stehen im Protokoll.{nl}";
        return text + $"{nl}Ein automatisches Rückgängig gibt es nicht. Beenden Sie Elledex nicht vor der Abschlussmeldung.{nl}{nl}Jetzt starten?";
    }

    private bool ValidateOptions(ContactBranchMoveOptions options)
    {
        // The flag passed to ValidateTarget is true only for a chosen scope other than None, so
        // the target check knows whether task files will move.
        if (!ValidateTarget(options, options.TaskScope is not null and not ContactTaskScope.None))
            return false;
        if (options.TaskScope is not { } taskScope)
        {
            Application.ShowInfoBox("Bitte auswählen, welche Vorgänge der Kontakte mitgeändert werden sollen.", MessageCaption);
            return false;
        }
        // A fresh mover is asked which write right is missing, and task rights are checked only
        // when tasks move. The value "Kontakte" means contacts can't be changed. Any other
        // non-null value is reported as missing task rights. Every failure shows a box and returns
        // false, so the run does not start.
        var verweigert = Mover.GetMissingWriteRight(ObjectSpace, taskScope != ContactTaskScope.None);
        if (verweigert == "Kontakte")
        {
            Application.ShowInfoBox("Sie dürfen den Bereich von Kontakten nicht ändern. Es wurde nichts geändert.", MessageCaption);
            return false;
        }
        if (verweigert is not null)
        {
            Application.ShowInfoBox("Sie dürfen den Bereich von Vorgängen nicht ändern. Es wurde nichts geändert. Wählen Sie \"Keine Vorgänge\", um nur die Kontakte zu ändern.", MessageCaption);
            return false;
        }
        return true;
    }

    private async Task MoveCoreAsync(ContactBranchMoveOptions options, IReadOnlyList<Guid> contactOids)
    {
        // The options values are read into locals before the first await. The target is fetched
        // into the view's object space.
        var scope = options.TaskScope ?? ContactTaskScope.None;
        var moveTasks = scope != ContactTaskScope.None;
        var branchName = options.Branch?.Name;
        var branchOid = options.Branch?.Oid;
        var target = View.ObjectSpace.GetObject(options.Target);
        // Both lists start empty, so the summary still has counts to show if an exception is
        // thrown before SetBranch returns.
        IReadOnlyList<Guid> changed = Array.Empty<Guid>();
        IReadOnlyList<Guid> failed = Array.Empty<Guid>();
        try
        {
            // The branch change runs on a worker thread through Task.Run, using the single mover
            // captured here.
            var mover = Mover;
            (changed, failed) = await Task.Run(() => mover.SetBranch(contactOids, branchOid));
            // Tasks are looked up only for the contacts that actually changed, so the tasks of
            // failed contacts are skipped. MoveService is called only when at least one task id is
            // found.
            if (moveTasks && changed.Count > 0)
            {
                var taskOids = mover.GetTaskOids(changed, scope);
                if (taskOids.Count > 0) await MoveService.MoveAsync(taskOids, target);
            }
        }
        catch (Exception e)
        {
            // The exception is shown and not rethrown, so the summary and the refresh below still
            // run after a partial failure.
            e.ShowWithoutThrowException(Application, "Beim Ändern des Bereichs ist ein Fehler aufgetreten. Bereits geänderte Kontakte und Vorgänge bleiben geändert.");
        }
        ShowSummary(moveTasks, branchName, changed.Count, failed.Count);
        RefreshAfterRun();
    }

    private void ShowSummary(bool moveTasks, string? branchName, int changed, int failed)
    {
        // A null or blank branch name gives "ohne Bereich", the same rule as the confirmation
        // text.
        var branchText = branchName.IsEmptyOrWhiteSpace() ? "ohne Bereich" : $"in den Bereich '{branchName}'";
        // nl here holds two line breaks, which put a blank line before the skipped-contacts
        // sentence.
        var nl = Environment.NewLine + Environment.NewLine;
        string? skipped = failed == 0 ? null : $"{failed} {(failed == 1 ? "Kontakt konnte" : "Kontakte konnten")} nicht geändert werden (z. B. fehlende Berechtigung oder Prüfregel){(moveTasks ? " und wurden mit ihren Vorgängen übersprungen" : "")}.";
        // When tasks were moved and no contact failed, no box is shown here at all.
        if (moveTasks && skipped == null) return;
        // Example without tasks: 4 changed, 1 failed, branch "Nord" gives "4 Kontakte wurden in
        // den Bereich 'Nord' geändert.", a blank line, then "1 Kontakt konnte nicht geändert
        // werden (…).". With tasks, only the skipped sentence is shown.
        var message = moveTasks
            ? skipped!
            : $"{changed} {(changed == 1 ? "Kontakt wurde" : "Kontakte wurden")} {branchText} geändert.{(skipped == null ? "" : nl + skipped)}";
        Application.ShowInfoBox(message, MessageCaption);
    }
}
