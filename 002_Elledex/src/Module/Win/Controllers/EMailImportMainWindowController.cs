/*
 * Routes e-mail imports from the UI to an IEmailImportService and presents their outcome. The
 * first activated instance is held in a static slot. Its application supplies the service, taken
 * from the service provider or else built as a new EmailImportService. Its lifetime also drives
 * one shared CancellationTokenSource, so deactivating that instance cancels every import started
 * through the static entry points. The worker and list view controllers call those entry points.
 * ShowImportResult turns an ImportResult into a toast, and ShowImportError shows a flyout whose
 * action can move the affected files into the file-import folder.
 */
using System;
using System.Diagnostics;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Xpo;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CompuMaster.PGK.Extensions;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.Win.Services;

namespace Elledex.Module.Win.Controllers;

/// <summary>
/// Carries only a message; no extra data is attached.
/// </summary>
public sealed class EmailImportException : Exception
{
    public EmailImportException(string message) : base(message){ }
}

public class EMailImportMainWindowController : MainWinWindowController
{
    /// <summary>
    /// Outcome of one import run. ErrorFiles is read by ShowImportError as a semicolon-separated
    /// list of file paths.
    /// </summary>
    public class ImportResult
    {
        public int ImportedEMailsCount;
        public string ErrorTxt;
        public string ErrorFiles;
        public ImportResult(int importedEMails, string errorTxt, string errorFiles)
        {
            ImportedEMailsCount = importedEMails;
            ErrorTxt = errorTxt;
            ErrorFiles = errorFiles;
        }
    }

    /// <summary>
    /// Owning controller, or null when none is active; while null, ImportCancellationToken hands
    /// out an already-cancelled token.
    /// </summary>
    private static EMailImportMainWindowController _instance = null;
    /// <summary>
    /// Shared by all static import calls; it is replaced when a new owner activates and cancelled
    /// when the owner deactivates.
    /// </summary>
    private static CancellationTokenSource _importCancellation = new();

    /// <summary>
    /// Item keys under which the list view controllers set their actions' Active and Enabled state.
    /// </summary>
    public const string DeactivateConfigExitingKey = "Config.Exists";
    public const string DeactivateTaskImportEmailNoMonitorFolder = "TaskImportEmailNoMonitorFolder";

    public EMailImportMainWindowController() : base(){}
    protected override void OnActivated()
    {
        base.OnActivated();
        // Only the first instance takes ownership. The old source was cancelled by the previous
        // owner's deactivation, so it is disposed and replaced to keep new imports from starting
        // already cancelled.
        if (_instance == null)
        {
            _instance = this;
            _importCancellation.Dispose();
            _importCancellation = new CancellationTokenSource();
        }
    }

    protected override void OnDeactivated()
    {
        // Deactivating the owning instance clears the slot and cancels running imports, so a later
        // activation can take over with a fresh source.
        if (_instance == this)
        {
            _instance = null;
            _importCancellation.Cancel();
        }
        base.OnDeactivated();
    }

    /// <summary>
    /// With no owner there is nothing that could cancel a fresh source, so callers get a token that
    /// is already cancelled.
    /// </summary>
    private static CancellationToken ImportCancellationToken => _instance is null ? new CancellationToken(true) : _importCancellation.Token;

    /// <summary>
    /// Resolved again on each access, with the registered service preferred; the fallback receives
    /// the owner's application, which is null when there is no owner.
    /// </summary>
    private static IEmailImportService Service =>
        _instance?.Application?.ServiceProvider?.GetService<IEmailImportService>()
        ?? new EmailImportService(_instance?.Application);

    public static Task<ImportResult> ImportFromMonitoredFolderAllProfilesAsync()
    {
        return Service.ImportFromMonitoredFolderAllProfilesAsync(ImportCancellationToken);
    }

    public static Task<ImportResult> ImportFromMonitoredFolderAsync(ImportProfile profile, IObjectSpace os = null)
    {
        return Service.ImportFromMonitoredFolderAsync(profile, os, ImportCancellationToken);
    }

    public static Task<ImportResult> ImportMarkedOLMails(ImportProfile importProfile = null)
    {
        return Service.ImportMarkedOLMailsAsync(importProfile, ImportCancellationToken);
    }

    public static Task<ImportResult> ImportMarkedOLMails(List<MailItem> mails, ImportProfile importProfile = null)
    {
        return Service.ImportMarkedOLMailsAsync(mails, importProfile, ImportCancellationToken);
    }

    public static void ShowImportResult(EMailImportMainWindowController.ImportResult result, XafApplication application)
    {
        // A count of 3 gives "3 E-Mails wurden importiert." and 0 gives the no-import text; when
        // there is error text, this summary goes into the error flyout instead of a plain toast.
        string resultTxt = result.ImportedEMailsCount > 0 ? $"{result.ImportedEMailsCount} E-Mails wurden importiert." : "Es wurden keine E-Mails importiert.";
        if (result.ErrorTxt.IsNotEmptyOrWhiteSpace())
        {
            ShowImportError(result, application, resultTxt);
        }
        else
        {
            application.ShowToastMsg(resultTxt);
        }
    }
    public static void ShowImportError(EMailImportMainWindowController.ImportResult result, XafApplication application, string txt)
    {
        // Needed because the worker calls this method directly, not only through ShowImportResult.
        if (result.ErrorTxt.IsEmptyOrWhiteSpace()) return;

        // 45 minutes in milliseconds, i.e. 2,700,000.
        int duration = 45 * 60 * 1000;
        // The message is the summary, two newlines, then the error text; the async action is
        // passed along as the flyout's callback.
        application.ShowToastMsg(
             txt + Environment.NewLine.Repeat(2) + result.ErrorTxt,
             WinMessageType.Flyout, duration, InformationType.Warning, "Elledex", new Action(async () =>
             {
                 try
                 {
                     // A null ErrorFiles becomes "", whose single empty entry fails File.Exists.
                     // For "a.msg;b.msg" with only a.msg still present, one file remains.
                     var files = (result.ErrorFiles ?? "").Split(";").Where(System.IO.File.Exists).ToList();
                     if (files.Count == 0)
                         return;

                     var moveFiles = await XafApplicationExtensions.GetUserChoiceAsync(application,
                       $"Es wurden {files.Count} betroffene Dateien gefunden.\n\n" +
                       "Sollen diese in den lokalen Fileimport-Ordner (manuelle Zuordnung) verschoben werden?",
                       "Dateien verschieben");

                     if (!moveFiles)
                         return;

                     string targetDir = FileImportController.GetFileImportFolderPath();
                     foreach (var filePath in files)
                     {
                         try
                         {
                             // Overwrites a file of the same name in the target; a failed move is
                             // saved and the loop goes on with the rest.
                             System.IO.File.Move(filePath, System.IO.Path.Combine(targetDir, System.IO.Path.GetFileName(filePath)), true);
                         }
                         catch (Exception ex)
                         {
                             ex.Save();
                         }
                     }
                     // Öffne den Zielordner im Windows Explorer
                     Process.Start(@"explorer.exe", targetDir);
                 }
                 catch (Exception ex)
                 {
                     // Catches everything because the callback is async void, so any exception
                     // escaping it would have no caller to observe it.
                     ex.Save();
                 }
             }));
    }
}
