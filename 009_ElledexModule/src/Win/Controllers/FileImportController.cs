/*
 * Watches a local import folder under My Documents and any extra folders from GlobalConfig, and
 * turns new files into import actions. Events from the local folder pass through a 100 ms buffer
 * and are de-duplicated by name per batch. They are then executed via CheckNewFileAction on the UI
 * thread. Files in extra folders are only moved into the local folder, where its watcher picks
 * them up. Init runs at most once per controller instance, and deactivation stops and disposes
 * every watcher. AddFileToTaskActionParameter carries a file and its mail handling options through
 * dialogs, linking and filing.
 */
#region Using directives
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Services;
using Elledex.Rx;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using File = System.IO.File;
#endregion

namespace Elledex.Module.Win.Controllers;

public partial class FileImportController : BaseControllers.MainWinWindowController
{
    public const string STR_ErrorText = "Es gab ein Problem bei der Erkennung der zu importierenden Datei. Bitte versuchen Sie es erneut oder nutzen Drag&Drop in den geöffneten Vorgang.";
    /// <summary>
    /// Static, so it is shared by all instances. It holds the last file passed to CheckNewFile for
    /// duplicate suppression, and AddFileToTaskWorker clears it.
    /// </summary>
    private static FileInfo? LastFile;
    private readonly ParametrizedAction AddFileToTaskAction;
    private readonly ParametrizedAction CheckNewFileAction;
    private static string fileImportfolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElledexFileImport");
    private bool isInit;

    /// <summary>
    /// Resolved from the service provider on each access.
    /// </summary>
    private IMailSourceFactory MailSources => Application.ServiceProvider.GetRequiredService<IMailSourceFactory>();

    /// <summary>
    /// Returns the file import folder path
    /// </summary>
    protected string GetMonitoredFolder()
    {
        return fileImportfolderPath;
    }

    /// <summary>
    /// Returns the file import folder path, or null if the folder does not exist
    /// </summary>
    public static string? GetFileImportFolderPath()
    {
        // Unlike GetMonitoredFolder, this returns null until the folder exists, which Init ensures
        // by creating it.
        if (!Directory.Exists(fileImportfolderPath))
        {
            return null;
        }
        return fileImportfolderPath;
    }

    /// <summary>
    /// Test if a given directory is the configured filing folder or a configured file-import folder.
    /// </summary>
    public static Func<string, bool> CreateWatchedFolderCheck()
    {
        // The configured folders are read once when the check is created; the returned delegate
        // keeps that value.
        var importFolder = FileImportController.fileImportfolderPath;
        var additionalFolders = GlobalConfig.Instance?.FileImportFolders;
        return directory => FileImportFolders.IsWatched(directory, importFolder, additionalFolders);
    }

    #region file watcher
    private DroppedFileWatcher? _droppedFileWatcher;
    private readonly List<DroppedFileWatcher> _additionalFolderWatchers = [];

    public FileImportController()
    {
        CheckNewFileAction = new ParametrizedAction(this, MiscellaneousExtensions.GetActionID(GetType().Name, nameof(CheckNewFileAction)), "CheckNewFile", typeof(DroppedFile));
        CheckNewFileAction.Execute += CheckNewFileAction_Execute;

        AddFileToTaskAction = new ParametrizedAction(this, MiscellaneousExtensions.GetActionID(GetType().Name, nameof(AddFileToTaskAction)), "CheckNewFileInfosAction", typeof(AddFileToTaskActionParameter));
        AddFileToTaskAction.Execute += AddFileToTaskAction_Execute;
    }

    protected override async void OnActivated()
    {
        base.OnActivated();
        await Init();
    }

    protected override void OnDeactivated()
    {
        _droppedFileWatcher?.Stop();
        _droppedFileWatcher?.Dispose();

        foreach (DroppedFileWatcher watcher in _additionalFolderWatchers)
        {
            watcher?.Stop();
            watcher?.Dispose();
        }
        _additionalFolderWatchers.Clear();

        base.OnDeactivated();
    }

    private async Task Init()
    {
        // isInit is set before the await, so a second activation during startup returns at once.
        if (isInit)
        {
            return;
        }
        isInit = true;
        // Folder creation and watcher setup run on a thread-pool thread. The local watcher's files
        // reach the UI thread through CheckNewFileRunAction.
        await Task.Run(() =>
     {
         //1. Im Dokumentenordner ist der überwachte Ordner ElledexFileImport eingerichtet
         var dir = GetMonitoredFolder();

         if (dir.IsEmptyOrWhiteSpace())
         {
             return;
         }

         Directory.CreateDirectory(dir);

         if (!Directory.Exists(dir))
         {
             return;
         }

         try
         {
             _droppedFileWatcher = new DroppedFileWatcher(dir, "*", WatcherChangeTypes.Created | WatcherChangeTypes.Changed);
             // Buffer emits after 100 ms or 10 events, whichever comes first, and DistinctBy on
             // Name merges events of one file within a batch. E.g. a save firing Created and then
             // two Changed within 100 ms yields one DroppedFile.
             _droppedFileWatcher.Dropped
                 .Buffer(TimeSpan.FromMilliseconds(100), 10)
                 .SelectMany(x => x.DistinctBy(f => f.Name))
                 .Subscribe((CheckNewFileRunAction));
             _droppedFileWatcher.Start();
         }
         catch (Exception ex)
         {
             ex.Save();
         }

         var additionalFolders = GlobalConfig.Instance.FileImportFolders;
         // E.g. "D:\Scan; ;E:\Missing" yields only D:\Scan when E:\Missing does not exist; blank
         // entries are dropped.
         var additionalFolderList = additionalFolders?.Split(";")
             .Select(x => x.Trim())
             .Where(f => !f.IsEmptyOrWhiteSpace() && Directory.Exists(f));
         if (additionalFolderList is not null && additionalFolderList.Any())
         {
             foreach (var folder in additionalFolderList)
             {
                 try
                 {
                     var watcher = new DroppedFileWatcher(folder, "*", WatcherChangeTypes.Created | WatcherChangeTypes.Changed);
                     // Extra folders only forward files into the local folder, so all import
                     // handling goes through the local watcher.
                     watcher.Dropped
                         .Buffer(TimeSpan.FromMilliseconds(100), 10)
                         .SelectMany(x => x.DistinctBy(f => f.Name))
                         .Subscribe(df => TryMoveToLocalImportFolder(df, dir));
                     watcher.Start();
                     _additionalFolderWatchers.Add(watcher);
                 }
                 catch (Exception ex)
                 {
                     ex.Save();
                 }
             }
         }
     });
    }

    private void CheckNewFileRunAction(DroppedFile df)
    {
        RunInUIThread(() => CheckNewFileAction.DoExecute(df));
    }

    private void TryMoveToLocalImportFolder(DroppedFile df, string localFolder)
    {
        try
        {
            var outFileName = Path.Combine(localFolder, Path.GetFileName(df.FullPath));
            // An IOException, such as an existing target or a locked source, is ignored and the
            // file stays where it is; other errors are saved.
            File.Move(df.FullPath, outFileName);
        }
        catch (IOException)
        {
        }
        catch (Exception e)
        {
            e.Save();
        }
    }

    private void CheckNewFileAction_Execute(object? sender, ParametrizedActionExecuteEventArgs e)
    {
        CheckNewFile(((DroppedFile)e.ParameterCurrentValue).FullPath, e);
    }

    /// <summary>
    /// A mutable carrier passed as action parameter, dialog Tag and filing input; FilePath is
    /// fixed, and the callers set the other fields.
    /// </summary>
    protected class AddFileToTaskActionParameter(string filePath)
    {
        public string FilePath { get; } = filePath;

        /// <summary>
        /// Path of the dropped original when FilePath is a copy, null for temp copies. It is
        /// compared case-insensitively with FilePath before a recycle-bin move.
        /// </summary>
        public string OriginalFilePath;
        public bool ExtractAttachments;
        public MailItem? MailItemToDeleteOrMarkAfterAddingToTask;
        public MailItem? TempCopyOwner;
        public bool DeleteMailItemAfterAddingToTask;
        /// <summary>
        /// Set once the file is handed to the add or link flow; the dialog's Closed handler reads
        /// it to decide whether temp copies are discarded.
        /// </summary>
        public bool HandedOver;
        /// <summary>
        /// The entry an already filed mail is linked from; null means no entry was found to link.
        /// </summary>
        public FiledMailTask? LinkSource;
        public IReadOnlyList<FiledMailTask>? FiledIn;
        public string? MailSubject;

        private string? _email;
        /// <summary>
        /// A separate flag, so a null result is cached too and the file is read at most once.
        /// </summary>
        private bool _emailLoaded;

        /// <summary>
        /// Returns the e-mail address read from the msg file, or null if none could be read.
        /// </summary>
        public string? GetEmail()
        {
            if (!_emailLoaded)
            {
                // Runs the async read on the thread pool and blocks until it returns.
                _email = Task.Run(async () => await OutlookExtensions.TryGetEMailAddressFromMSGFileAsync(FilePath)).GetAwaiter().GetResult();
                _emailLoaded = true;
            }
            return _email;
        }
    }
    #endregion file watcher
}
