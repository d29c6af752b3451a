/*
 * Runs the bulk "change area" operation for tasks in two confirmed steps. StartMoveToBranchAsync
 * counts the affected tasks (the marked ones or all shown ones, as IsTargetTheSelection decides),
 * asks whether to continue and then opens an options dialog. The dialog's OK path, wired through
 * AttachConfirmation, validates the target with a required root path, shows a second confirmation
 * and runs MoveCoreAsync via RunMoveAsync. MoveCoreAsync passes the target task keys and the
 * chosen path configuration to MoveService, then refreshes the list unless the service reports an
 * abort. Dialog, confirmation and refresh helpers come from BranchMoveControllerBase, set up with
 * the German texts given to its constructor.
 */
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Services;
using Elledex.Xpo.Persistent;
using System;
using static System.Environment;

namespace Elledex.Module.Controllers;

/// <summary>
/// Massen-Aktion "Bereich ändern": ändert den Bereich der markierten (sonst
/// der angezeigten) Vorgänge und verschiebt deren Dateien in den Root-Pfad
/// des neuen Bereichs. Nach einer Rückfrage zeigt ein Dialog die Optionen;
/// OK prüft das Ziel, bestätigt und übergibt die Vorgänge an
/// <see cref="ITaskBranchMoveService"/>.
/// </summary>
public abstract class TaskBranchMoveController : BranchMoveControllerBase<Task>
{
    protected TaskBranchMoveController()
        : base(new BranchMoveTexts(
            MoveItemCaption: "Bereich der Vorgänge ändern …",
            ActionToolTip: "Ändert den Bereich der markierten (sonst der gefilterten) Vorgänge und verschiebt deren Dateien, zeigt das Protokoll",
            MoveItemToolTip: "Ändert den Bereich der markierten (sonst der gefilterten) Vorgänge und verschiebt deren Dateien",
            MessageCaption: "Bereich ändern",
            CloseMessage: "Der Bereich der Vorgänge wird noch geändert. Die Liste kann erst danach geschlossen werden."))
    {
    }

    protected override async System.Threading.Tasks.Task StartMoveToBranchAsync()
    {
        // The count is taken once here and carried into the dialog through options.TaskCount, so
        // both messages show the same number; a count of 1 selects the singular 'Vorgang'.
        int count = GetTargetCount();

        // Hinweis: die Übersicht zeigt standardmäßig keine erledigten
        // Vorgänge, geändert wird daher nur der angezeigte Ausschnitt.
        string text =
            $"Der Bereich von Vorgängen wird geändert.{NewLine}{NewLine}" +
            $"Betroffen: {count} {(count == 1 ? "Vorgang" : "Vorgänge")} " +
            $"({(IsTargetTheSelection ? "die markierten" : "alle angezeigten, mit Filter und Suche")}){NewLine}{NewLine}" +
            $"Hinweis: Die Liste zeigt standardmäßig keine erledigten Vorgänge, " +
            $"und es werden nur angezeigte Vorgänge geändert. Evtl. sollten auch alle erledigten Vorgänge in der Übersicht angezeigt werden.{NewLine}{NewLine}" +
            $"Bitte beachten:{NewLine}" +
            $"- Die Dateien der Vorgänge werden in den Root-Pfad des neuen Bereichs verschoben und die Originale gelöscht. Ein automatisches Rückgängig gibt es nicht.{NewLine}" +
            $"- Sie brauchen Schreibrechte auf Vorgänge und die Root-Ordner.{NewLine}" +
            $"- Beenden Sie Elledex nicht vor der Abschlussmeldung.{NewLine}{NewLine}";

        // ConfigureAwait(true) resumes on the captured context, so the dialog below is opened from
        // the UI context; declining ends the action with nothing changed.
        if (!await MessagingService.GetUserChoiceAsync(text + "Fortfahren?",
            MessageCaption).ConfigureAwait(true))
        {
            return;
        }

        ShowMoveToBranchDialog(count);
    }

    /// <summary>
    /// Zeigt den Dialog mit den Optionen. OK prüft das Ziel
    /// ('ValidateTarget'), bestätigt und startet das Verschieben über
    /// <see cref="ITaskBranchMoveService"/>.
    /// </summary>
    private void ShowMoveToBranchDialog(int count)
    {
        var (detailView, options) = CreateOptionsView<TaskBranchMoveOptions>();
        options.TaskCount = count;

        DialogController dialogController = CreateDialogController();

        AttachConfirmation(dialogController,
            validate: () => ValidateTarget(options, rootPathRequired: true),
            buildConfirmationText: () => BuildConfirmationText(options),
            onAccepted: () => RunMoveAsync(() => MoveCoreAsync(options)));

        ShowDialog(detailView, dialogController);
    }

    private string BuildConfirmationText(TaskBranchMoveOptions options)
    {
        // A null branch, a null name or a blank name all yield 'ohne Bereich', because the
        // null-conditional chain then gives null or true, and both are != false. Example: the name
        // 'Nord' gives IsEmptyOrWhiteSpace false, false != false is false, so the text reads
        // 'Nord' in quotes.
        string newBranch = options.Branch?.Name?.IsEmptyOrWhiteSpace() != false
            ? "ohne Bereich"
            : $"'{options.Branch.Name}'";

        string text =
            $"Folgendes wird jetzt ausgeführt:{NewLine}{NewLine}" +
            $"Vorgänge: {options.TaskCount} "
            + $"({(IsTargetTheSelection ? "die markierten" : "alle angezeigten")}) erhalten den Bereich {newBranch}" +
            $"{NewLine}"+
            $"Dateien: Die Dateien dieser Vorgänge werden in den Root-Pfad " +
            $"'{options.RootPath}' verschoben, die Originale gelöscht. Dateien, die nicht verschoben werden können, stehen im Protokoll." +
            $"{NewLine}{NewLine}" +
            $"Ein automatisches Rückgängig gibt es nicht. Beenden Sie Elledex nicht vor der Abschlussmeldung.{NewLine}{NewLine}Jetzt starten?";
        return text;
    }

    private async System.Threading.Tasks.Task MoveCoreAsync(TaskBranchMoveOptions options)
    {
        TaskBranchMoveResult? result = null;

        // Das im Dialog gewählte Ziel im ObjectSpace der View holen und an
        // den Dienst übergeben.
        try
        {
            // GetObject returns the configuration chosen in the dialog as an instance of the
            // view's ObjectSpace, so the object passed to the service belongs to that space.
            DocumentPathConfig target =
                View.ObjectSpace.GetObject(options.Target);
            result = await MoveService.MoveAsync(GetTargetOids(), target).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // The error is shown and swallowed, and result stays null.
            ex.ShowWithoutThrowException(Application,
                "Beim Ändern des Bereichs ist ein Fehler aufgetreten. Bereits geänderte Vorgänge bleiben geändert.");
        }

        // Only an explicit Aborted result skips the refresh; a null result after an exception
        // still reaches RefreshAfterRun, so tasks changed before the failure show up.
        if (result is not null && result.Aborted)
        {
            return;
        }

        RefreshAfterRun();
    }

}
