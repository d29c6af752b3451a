using System.Threading.Tasks;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using DevExpress.ExpressApp;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Extensions;

public static partial class TaskFPOExtensions
{
    /// <summary>
    /// Ermittelt die <see cref="FilePathOptions"/> (bei Bedarf per Dialog), legt danach
    /// den Dokument-Eintrag an (oder führt <paramref name="actionAccepting"/> aus) und
    /// aktualisiert die Eintragsliste des Frames.
    /// Gibt die übernommenen <see cref="FilePathOptions"/> zurück, bei Abbruch null.
    /// </summary>
    public static async Task<FilePathOptions> CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(
        this Task task,
        Frame frame,
        string fileToAdd,
        ActionBaseEventArgs e = null,
        string subject = "",
        bool deleteFileAfterAdding = false,
        TaskEntry entryToEdit = null,
        FilePathOptions fpoPresets = null,
        Action actionAccepting = null, // Kann benutzt werden, wenn zum Beispiel CreateDocumentTaskEntryMove benutzt werden soll
        IObjectSpace os = null,
        Action setProgressInVisible = null, // Der Aufrufer wird wohl eine Zeitanzeige haben, die im Fehlerfall wieder unsichtbar gemacht werden soll
        bool forceDialog = false)

    {
        // An explicit os wins. Otherwise the master frame's view object space is used.
        if (os is null && frame is not null)
        {
            os = frame.GetMasterFrame()?.View?.ObjectSpace;
        }

        // Last resort is a new object space for Task, which needs a frame.
        os ??= frame.Application.CreateObjectSpace(typeof(Task));

        var fpo = await GetFilePathOptionsWithAutomaticDialog(
            task, frame, fileToAdd, e, subject, deleteFileAfterAdding,
            entryToEdit, fpoPresets, setProgressInVisible, forceDialog);

        // Null means the dialog was cancelled. No entry is created and the frame is not refreshed.
        if (fpo is null)
        {
            return fpo;
        }

        // actionAccepting replaces the default copy entirely. deleteFileAfterAdding then only
        // reaches the dialog.
        if (actionAccepting is not null)
        {
            actionAccepting();
        }
        else
        {
            // Uses the task held in the options, not the task this method was called on.
            FileBOExtensions.CreateDocumentTaskEntryCopyFileToDestination(fpo.Task, os, fpo, deleteFileAfterAdding);
        }

        // The refresh runs after either branch.
        frame?.RefreshTaskEntriesCollection();

        return fpo;
    }

    /// <summary>
    /// Erzeugt an der Aufgabe ein Duplikat eines Dokument-Eintrags (meistens für eine Verteilung).
    /// </summary>
    public static TaskEntry CreateDocumentTaskEntryDuplicate(this Task task, IObjectSpace os, TaskEntry entry)
    {
        // The duplicate is created as an incoming entry for the same file path. The fields below
        // are then copied over from the source entry.
        var duplicateEntry = FileBOExtensions.CreateDocumentTaskEntryIncomming(task, os, entry.FilePath);

        duplicateEntry.Direction = entry.Direction;
        duplicateEntry.EntryDate = entry.EntryDate;
        duplicateEntry.IsMarked = entry.IsMarked;
        duplicateEntry.Text = entry.Text;
        duplicateEntry.TemplateIdTextTemplate = entry.TemplateIdTextTemplate;

        return duplicateEntry;
    }
}
