using System.Threading.Tasks;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Extensions;

/// <summary>
/// Files (documents) dropped or handed to a task: each becomes a document entry of the task, its
/// file copied or moved to the place its file options give.
/// </summary>
public static class TaskFileFilingExtensions
{
    /// <summary>
    /// Files the given files as document entries of the task in <paramref name="os"/> (not
    /// committed). The options of the first file are asked for (dialog as the settings require);
    /// the other files take them over with their own name and subject. Cancelling the dialog for
    /// the first file files nothing. Files that do not exist are skipped. Whether a file is moved
    /// or copied follows the setting MoveToElledexFile.
    /// </summary>
    public static async System.Threading.Tasks.Task FileTaskFileAsync(this Task task, Frame frame, IObjectSpace os, List<string> filenames)
    {
        var files = filenames?.Where(File.Exists).ToList() ?? [];
        if (files.Count == 0)
            return;

        var osTask = os.GetObject(task);
        var presets = new FilePathOptions { Task = osTask, Contact = osTask.Contact };
        var fpo = await task.GetFilePathOptionsWithAutomaticDialog(frame, files[0], null, Path.GetFileNameWithoutExtension(files[0]), false, null, presets);
        if (fpo is null)
            return;

        var move = GlobalConfig.Instance.MoveToElledexFile;
        for (var i = 0; i < files.Count; i++)
        {
            // The other files keep the folder pattern chosen for the first one.
            if (i > 0)
                task.SetDocumentSubject(fpo, files[i]);
            var destination = fpo.GetFilePath();
            var source = files[i];
            await System.Threading.Tasks.Task.Run(() =>
            {
                if (move)
                    FileExtensions.MoveFile(source, destination);
                else
                    FileExtensions.CopyFile(source, destination);
            });
            task.CreateDocumentTaskEntry(os, fpo, destination);
        }
    }

    /// <summary>
    /// Copies the file to <paramref name="desiredFileName"/> (a free name is chosen when it is
    /// taken) and adds it to the task in <paramref name="os"/> as an incoming document entry (not
    /// committed). False when the file does not exist or no path is given.
    /// </summary>
    public static async Task<bool> CreateTaskFileAsync(this Task task, Frame frame, IObjectSpace os, FileInfo fileInfo, string desiredFileName)
    {
        if (fileInfo is null || !fileInfo.Exists || desiredFileName.IsEmptyOrWhiteSpace())
            return false;

        var destination = desiredFileName.CheckFileExists();
        await System.Threading.Tasks.Task.Run(() => FileExtensions.CopyFile(fileInfo.FullName, destination));
        task.CreateDocumentTaskEntryIncomming(os, destination);
        return true;
    }

    /// <summary>
    /// Sets the file options to the given file: its path as template, its name (without
    /// extension) as subject, and a file name built anew from them. Folder and index settings stay.
    /// </summary>
    public static void SetDocumentSubject(this Task task, FilePathOptions fpo, string filePath)
    {
        ArgumentNullException.ThrowIfNull(fpo);
        fpo.Task ??= task;
        fpo.FileName = null;
        fpo.UpdateFilePathOptions(filePath, "");
    }
}
