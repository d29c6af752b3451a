using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Services;
using Microsoft.Extensions.DependencyInjection;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Extensions;

public static partial class TaskFPOExtensions
{
    /// <summary>
    /// Die <see cref="FilePathOptions"/> für eine Datei an der Aufgabe: aus den Vorgaben
    /// (<paramref name="fpoPresets"/>) und der Datei gebildet und, wenn nötig, im Dialog vom Benutzer
    /// bestätigt. Der Dialog erscheint, wenn er erzwungen wird (<paramref name="forceDialog"/>), und
    /// sonst nur, wenn die Vorgaben nicht automatisch übernommen werden sollen
    /// (UseFilePathOptionsAutomatic) und die Einstellung ihn verlangt (IFilePathDialogPolicy).
    /// Gibt null zurück, wenn der Dialog abgebrochen oder geschlossen wurde.
    /// The options live in an object space of their own, which stays open for the caller.
    /// <paramref name="e"/> and <paramref name="deleteFileAfterAdding"/> do not change the options.
    /// </summary>
    public static Task<FilePathOptions> GetFilePathOptionsWithAutomaticDialog(
        this Task task,
        Frame frame,
        string fileToAdd,
        ActionBaseEventArgs e = null,
        string subject = "",
        bool deleteFileAfterAdding = false,
        TaskEntry entryToEdit = null,
        FilePathOptions fpoPresets = null,
        Action setProgressInVisible = null,
        bool forceDialog = false)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(frame);

        var application = frame.Application;
        var os = application.CreateObjectSpace(typeof(Task));

        // The presets are copied, so a caller that reuses them for several files keeps its own
        // instance unchanged.
        var fpo = fpoPresets is null ? new FilePathOptions() : FilePathOptions.FromSnapshot(fpoPresets.ToSnapshot(), os);
        ((IObjectSpaceLink)fpo).ObjectSpace = os;
        fpo.Task = os.GetObject(task);
        if (fpoPresets?.Contact is not null)
            fpo.Contact = os.GetObject(fpoPresets.Contact);
        if (entryToEdit is not null)
            fpo.TaskEntryToEdit = os.GetObject(entryToEdit);
        if (fileToAdd.IsNotEmptyOrWhiteSpace())
        {
            // A new file name is derived from the file and subject, not taken from the presets.
            fpo.FileName = null;
            fpo.UpdateFilePathOptions(fileToAdd, subject ?? "");
        }

        var policy = application.ServiceProvider?.GetService<IFilePathDialogPolicy>();
        var showDialog = forceDialog
            || (!(fpoPresets?.UseFilePathOptionsAutomatic ?? false)
                && (policy?.ShowAlways(FilePathDialogContext.MailDrop) ?? true));
        if (!showDialog)
            return System.Threading.Tasks.Task.FromResult(fpo);

        var result = new TaskCompletionSource<FilePathOptions>();
        var detailView = application.CreateDetailView(os, fpo, true);
        detailView.Caption = $"Datei ablegen: {Path.GetFileName(fileToAdd)}";

        var showViewParameters = application.CreateFilePathOptionsDialog(detailView, fpo, accepted => result.TrySetResult(accepted), out var dialogController);
        dialogController.Cancelling += (s, args) =>
        {
            setProgressInVisible?.Invoke();
            result.TrySetResult(null);
        };
        // Closing the window without a button counts as cancelling.
        detailView.Closed += (s, args) =>
        {
            if (result.TrySetResult(null))
                setProgressInVisible?.Invoke();
        };

        // The progress display of the caller is hidden while the dialog is open.
        setProgressInVisible?.Invoke();
        application.ShowViewStrategy.ShowView(showViewParameters, new ShowViewSource(frame, null));
        return result.Task;
    }

    /// <summary>
    /// The modal file path dialog showing <paramref name="detailView"/>: OK hands the accepted options
    /// (else <paramref name="fpo"/>) to <paramref name="accepted"/>. The options are not persistent,
    /// so accepting saves nothing; the caller files or moves with them.
    /// </summary>
    internal static ShowViewParameters CreateFilePathOptionsDialog(this XafApplication application, DetailView detailView,
        FilePathOptions fpo, Action<FilePathOptions> accepted, out DialogController dialogController)
    {
        var showViewParameters = new ShowViewParameters
        {
            CreatedView = detailView,
            TargetWindow = TargetWindow.NewModalWindow,
            CreateAllControllers = false
        };
        showViewParameters.Controllers.Add(application.CreateController<FillActionContainersController>());
        showViewParameters.Controllers.Add(application.CreateController<WindowTemplateController>());
        dialogController = application.CreateController<DialogController>();
        dialogController.SaveOnAccept = false;
        dialogController.Accepting += (s, args) => accepted(args.AcceptActionArgs?.CurrentObject as FilePathOptions ?? fpo);
        showViewParameters.Controllers.Add(dialogController);
        return showViewParameters;
    }
}
