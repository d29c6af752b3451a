/*
 * Opens tasks requested through "iopen:" links by passing them through a shared folder. A process
 * started with such an argument writes the id into a randomly named file there. The running
 * application's controller starts a watcher on that folder when it is activated. File events are
 * batched and de-duplicated by name, then run as a parametrized action on the UI thread. The
 * action reads the id, focuses an open window for that task or opens the task's detail view
 * read-only, and always tries to delete the file.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Rx;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Controllers;

public class IOpenProtocolController : MainWinWindowController
{
    public const string ProtocolName_IOpen = "iopen";
    /// <summary>
    /// Computed once and used both by the watcher (GetMonitoredFolder) and by the writer
    /// (GetIOpenFolderPath), so both sides look at the same folder.
    /// </summary>
    static readonly string iopenfolderPath = MiscellaneousExtensionsWin.GetLocalElledexFileOrFolderPath("iopen");
    readonly ParametrizedAction CheckNewFileAction;

    public IOpenProtocolController()
    {
        // Running the watcher's results through this action lets the handler display a new view
        // through ShowViewParameters.
        CheckNewFileAction = new ParametrizedAction(
            container: this,
            id: MiscellaneousExtensions.GetActionID(GetType().Name, "CheckNewFileAction"),
            actionCategory: "CheckNewFile",
            parameterType: typeof(DroppedFile));
        CheckNewFileAction.Execute += CheckNewFileAction_Execute;
    }

    /// <summary>
    /// isInit keeps repeated activations from creating a second watcher; OnDeactivated clears it
    /// together with the watcher.
    /// </summary>
    bool isInit;
    DroppedFileWatcher? _droppedFileWatcher;
    protected override async void OnActivated()
    {
        base.OnActivated();
        // Activation returns at this await while the watcher is set up on a thread-pool task.
        await Init();
    }

    protected override void OnDeactivated()
    {
        _droppedFileWatcher?.Stop();
        _droppedFileWatcher?.Dispose();
        // The next activation watches the folder again.
        _droppedFileWatcher = null;
        isInit = false;
        base.OnDeactivated();
    }

    protected string GetMonitoredFolder()
    {
        return iopenfolderPath;
    }

    public static string? GetIOpenFolderPath()
    {
        return Directory.Exists(iopenfolderPath) ? iopenfolderPath : null;
    }

    async System.Threading.Tasks.Task Init()
    {
        if (isInit) return;
        // The flag is set before the folder checks, so a setup that returns early is not retried
        // until deactivation clears it.
        isInit = true;

        await System.Threading.Tasks.Task.Run(() =>
        {
            string? monitoredFolder = GetMonitoredFolder();

            if (monitoredFolder.IsEmptyOrWhiteSpace()) return;

            _ = Directory.CreateDirectory(monitoredFolder);
            if (!Directory.Exists(monitoredFolder))
                return;

            try
            {
                _droppedFileWatcher = new DroppedFileWatcher(monitoredFolder, "*", WatcherChangeTypes.Created | WatcherChangeTypes.Changed);

                // Events are collected for up to 100 ms or 10 events, whichever comes first, and
                // only the first event per file name in each batch is kept; e.g. [a Created, a
                // Changed, b Created] yields a and b.
                _droppedFileWatcher.Dropped
                    .Buffer(TimeSpan.FromMilliseconds(100), 10) //buffer the events
                    .SelectMany(x => x.DistinctBy(f => f.Name))
                    .Subscribe(CheckNewFileRunAction);

                _droppedFileWatcher.Start();
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        });
    }

    void CheckNewFileRunAction(DroppedFile df)
    {
        // Watcher callbacks arrive off the UI thread, so the action is executed through
        // RunInUIThread.
        RunInUIThread(() => CheckNewFileAction.DoExecute(df));
    }

    void CheckNewFileAction_Execute(object sender, ParametrizedActionExecuteEventArgs e)
    {
        var df = (DroppedFile)e.ParameterCurrentValue;

        CheckNewFile(df.FullPath, e);
    }

    protected void CheckNewFile(string filePath, ParametrizedActionExecuteEventArgs e)
    {
        try
        {
            if (!File.Exists(filePath))
                return;

            string id = File.ReadAllText(filePath);

            // Empty content or content longer than 37 characters is ignored, and the file is still
            // deleted in finally.
            if (id.IsEmpty() || id.Length > 37)
                return;

            _ = WinFormExtensions.TrySetApplicationFocus(@"Elledex.Win");

            WinWindow? ww = Windows.FirstOrDefaultWindowDetailViewFromTaskID(id);

            // On a besoin du form de la fenêtre dans le thread, et pas de la view,
            //ainsi l'UI ne sera pas bloquée si le dv de cette fenêtre change.
            if (ww.IsNotNull())
            {
                RunInUIThread(() => ww.Form.Focus());

            }
            else
            {
                var os = Application.CreateObjectSpace(typeof(Task));
                // The id matches either the task's Oid as text or its OITaskID.
                var t = os.GetObjectsQuery<Task>().FirstOrDefault(x => x.Oid.ToString() == id || x.OITaskID == id);
                if (t == null)
                {
                    return;
                }
                DetailView dv = Application.CreateDetailView(os, t);
                // Setting CreatedView makes the action show this read-mode view after the handler
                // returns.
                dv.ViewEditMode = DevExpress.ExpressApp.Editors.ViewEditMode.View;
                e.ShowViewParameters.CreatedView = dv;
            }
        }
        catch (Exception ex)
        {
            ex.Save();
        }
        finally
        {
            try
            {
                // Deletion runs on every path, including the early returns, so a later event for
                // the same file stops at the Exists check; delete errors are ignored.
                File.Delete(filePath);
            }
            catch
            {

            }
        }
    }

    /// <summary>
    /// Cette fonction dépend de l'écriture du contenu par le fichier de registre: "%1"
    /// </summary>
    /// <returns></returns>
    public static bool CheckCommandlineArgsIfIOpen()
    {
        try
        {
            // The first argument starting with "iopen", ignoring case, is used; e.g. "iopen:ABC"
            // is stored as "ABC".
            string? protocolline = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith(ProtocolName_IOpen, StringComparison.CurrentCultureIgnoreCase));

            if (protocolline.IsNullOrEmpty())
            {
                return false;
            }
            else
            {

                Process currProcess = Process.GetCurrentProcess();
                // The request is written only when a process with the current name runs in the
                // same session; any exception makes the method return false.
                if (Process.GetProcessesByName(currProcess.ProcessName).Count(p => p.SessionId == currProcess.SessionId) > 0)
                {
                    string? iopenDir = GetIOpenFolderPath();

                    if (iopenDir.IsEmptyOrWhiteSpace())
                        return false;

                    _ = Directory.CreateDirectory(iopenDir);

                    // A random file name keeps concurrent requests from overwriting each other,
                    // and the "iopen:" prefix is stripped so the file holds only the id.
                    File.WriteAllText(Path.Combine(iopenDir, Path.GetRandomFileName()), protocolline.Replace($"{ProtocolName_IOpen}:", ""));

                    return true;
                }
            }
        }
        catch
        {

        }

        return false;
    }
}
