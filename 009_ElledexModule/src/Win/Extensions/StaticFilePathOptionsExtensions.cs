using System.Threading.Tasks;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Extensions;

/// <summary>
/// Moving / renaming the file of a document entry: the file path options are preset with the
/// entry's current values, confirmed in the file path dialog, and the file is then moved to the
/// path the options build; the entry's path follows.
/// </summary>
public static class StaticFilePathOptionsExtensions
{
    /// <summary>
    /// The subject of <paramref name="entry"/> as loaded in <paramref name="os"/>; an entry without
    /// a subject gives the subject of the task it targets (its linked task, else its own task), and
    /// without that its file name without the extension.
    /// </summary>
    public static string GetSubjectForTargetedEntry(this IObjectSpace os, TaskEntry entry)
    {
        var target = os.GetObject(entry);
        return target.Subject
            .IfEmptyOrWhiteSpace((target.TaskLink ?? target.Task)?.Subject)
            .IfEmptyOrWhiteSpace(Path.GetFileNameWithoutExtension(target.FilePath ?? ""));
    }

    /// <summary>
    /// File path options preset with the entry's current values: its task (folder fields, branch,
    /// root path), the entry to edit, its file as source (extension) with its current name, the
    /// given subject, date, direction and mark. Used for each of one or several selected entries.
    /// </summary>
    public static FilePathOptions GetFilePathOptionsForSingleOrMultiValue(this TaskEntry entry, string subject)
    {
        var fpo = new FilePathOptions { Task = entry.Task };
        fpo.TaskEntryToEdit = entry;
        fpo.UpdateFilePathOptions(entry.FilePath, subject ?? "");
        fpo.FileName = Path.GetFileNameWithoutExtension(entry.FilePath);
        fpo.EntryDate = entry.GetStoredEntryDate() ?? default;
        fpo.EntryDirection = entry.Direction;
        fpo.EntryIsMarked = entry.IsMarked;
        return fpo;
    }

    /// <summary>
    /// Shows <paramref name="fpo"/> in the modal file path dialog, with the lookups (contact,
    /// selection fields) taken from <paramref name="os"/>, and returns the accepted options, or null
    /// when the dialog is cancelled or closed. Without <paramref name="forceDialog"/> options that
    /// are to be taken automatically come back without a dialog. Unless
    /// <paramref name="keepFileName"/> is set, the file name follows the document subject.
    /// </summary>
    public static FilePathOptions GetMoveOptionsFromCollections(this FilePathOptions fpo, XafApplication application, IObjectSpace os, bool forceDialog, bool keepFileName)
    {
        ((IObjectSpaceLink)fpo).ObjectSpace = os;
        if (!keepFileName)
            fpo.FileName = null;
        if (!forceDialog && fpo.UseFilePathOptionsAutomatic)
            return fpo;

        FilePathOptions result = null;
        // The view does not own the object space: it belongs to the caller's view.
        var detailView = application.CreateDetailView(os, fpo, false);
        detailView.Caption = $"Verschieben / Umbenennen: {Path.GetFileName(fpo.TemplatePath)}";
        var showViewParameters = application.CreateFilePathOptionsDialog(detailView, fpo, accepted => result = accepted, out _);
        // The modal window returns when it is closed.
        application.ShowViewStrategy.ShowView(showViewParameters, new ShowViewSource(application.MainWindow, null));
        return result;
    }

    /// <summary>
    /// True for options that are there and whose object space is still open (the view the move
    /// was started from may have been closed meanwhile).
    /// </summary>
    public static bool IsNotNullOrDisposed(this FilePathOptions fpo)
        => fpo is not null && ((IObjectSpaceLink)fpo).ObjectSpace is not { IsDisposed: true };

    /// <summary>
    /// Moves the entry's file to the path <paramref name="fpo"/> builds and fills the entry from
    /// the options (path, name, subject, contact, date, direction) in the options' object space.
    /// The file's own path does not count as taken, so unchanged options keep the file where it is;
    /// another file on the target path gives a free name ("(1)"). A missing file is an error and
    /// leaves the entry unchanged.
    /// </summary>
    public static async System.Threading.Tasks.Task RenameForFPOAsync(TaskEntry entry, FilePathOptions fpo)
    {
        var source = entry.FilePath;
        if (source.IsEmptyOrWhiteSpace() || !File.Exists(source))
            throw new UserFriendlyException($"Die Datei '{source}' wurde nicht gefunden und kann nicht verschoben werden.");

        var target = fpo.GetFilePath(path => !string.Equals(path, source, StringComparison.OrdinalIgnoreCase) && File.Exists(path));
        await System.Threading.Tasks.Task.Run(() => FileExtensions.MoveFile(source, target));
        entry.FillFileEntry(((IObjectSpaceLink)fpo).ObjectSpace, fpo, target);
    }
}
