/*
 * Handles WinForms drag-and-drop onto a task. During drag-over it picks an effect from the formats
 * present. On drop it routes file paths, mail files, text, bitmaps and virtual file contents into
 * entries of that task. DoDragDrop runs the handlers in a fixed order. It passes each one a copy
 * of the task bound to one shared object space and a shared DropProgress counter. Mail items
 * gathered along the way are filed last through HandleMailsAsync, which first checks whether each
 * mail is already filed before linking or filing it. The last methods read dragged Outlook
 * contacts or vCard files from the same event data.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.XtraEditors;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Drop;
using Elledex.Module.Helpers;
using Elledex.Module.Services;
using Elledex.Module.Win;
using Elledex.Module.Win.Drop;
using Elledex.Module.Win.Extensions;
using Elledex.Module.Win.Forms;
using Elledex.Module.Win.Helpers;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BusinessObjects = Elledex.Module.BusinessObjects;
using Task = System.Threading.Tasks.Task;

namespace Elledex.Extensions;

static class DragDropExtensions
{
  /// <summary>
  /// The guard is static, so it covers every drop target at once. DoDragDrop treats a null from
  /// TryEnter as a drop already running and returns 0 without reading the event.
  /// </summary>
  static readonly SingleRunGuard DropGuard = new SingleRunGuard();
  /// <summary>
  /// Shown when reading the dragged data fails during drag-over. It asks the user to restart the
  /// program the data comes from and try again.
  /// </summary>
  const string errorTXTSourceApplication = "Bitte starten Sie das Programm, aus dem Sie versuchen die Datei zuzuordnen neu und versuchen es erneut.";

  /// <summary>
  /// Maps the five format flags onto an effect through DragOverRule. The rule's result is cast
  /// straight to DragDropEffects, so its values must line up with that enum.
  /// </summary>
  public static DragDropEffects CheckDragOver(this DragEventArgs e, XafApplication application)
  {
    // Called before the try, so the modifier keys are noted even when the data object throws
    // afterwards.
    DropModifiersWin.NoteDragOver(e);

    try
    {
      var Effect = DragOverRule.GetEffect(
     new DragOverFormats(e.Data.GetDataPresent(DataFormats.FileDrop),
     e.Data.GetDataPresent(DataFormats.Bitmap),
     e.Data.GetDataPresent(DataFormats.Text),
     FileGroupDescriptorName.IsPresent(e.Data),
     e.Data.GetDataPresent("RenPrivateMessages")));
      return (DragDropEffects)Effect;
    }
    catch (Exception _E)
    {
      // Data objects from other programs can throw on access. The error is shown with the restart
      // hint, and None refuses the drop instead of letting the exception escape into the drag
      // loop.
      _E.ShowWithoutThrowException(application, errorTXTSourceApplication);
      return DragDropEffects.None;
    }
  }

  /// <summary>
  /// Returns how many items the handlers counted as filed. A task that is null or unsaved (empty
  /// Oid), or a missing frame, gives 0 before the guard or any data is touched. Callers may pass
  /// filenames or mails they have already extracted. An empty or null filenames list falls back to
  /// the files in the payload.
  /// </summary>
  public static async Task<int> DoDragDrop(this DragEventArgs e, Frame frame, List<string>? filenames = null, List<MailItem>? mails = null, BusinessObjects.Task? task = null)
  {
    if (task is null || task.Oid == Guid.Empty || frame is null)
      return 0;

    // The using declaration holds the guard until the method ends, so it spans the mail filing and
    // the view refresh as well as the handlers.
    using var guard = DropGuard.TryEnter();
    if (guard is null)
      return 0;

    const string txtVerarbeiteUebergebeneDaten = "Verarbeite übergebene Daten";
    var os = frame.Application.CreateObjectSpace();
    // If a caller already shows a wait form, none is opened here, and so none is disposed in the
    // finally.
    var waitFormActive = WaitForm.WaitFormActive;
    WaitForm? waitForm = null;

    if (!waitFormActive)
      waitForm = WaitForm.ShowWaitForm3(txtVerarbeiteUebergebeneDaten, Path.GetFileName(filenames?.FirstOrDefault()) ?? "", true);

    var progress = new DropProgress();
    // The payload and the modifier keys are read once, before any await, so every handler works
    // from the same snapshot of the drop.
    var payload = e.GetPayload();
    var keyStates = e.GetDropModifiers();
    int dropResult;

    try
    {
      // Bewusst OHNE ConfigureAwait(false):
      // Task-Dateien (FileTaskFileAsync → GetMustCPFromDialog → CheckFilePathOptions) brauchen den
      // UI-Thread – mit false laufen sie im Thread-Pool, und ein Office-Direktaufruf dort crasht.
      var (filenamesHandled, mailsHandled) = await HandleFileDropAsync(e, payload, frame, os, task.GetThreadSafeCopyObject(os), keyStates, filenames, mails, progress).ConfigureAwait(true);
      // The returned lists replace the arguments: mails now holds the mail items read from dropped
      // mail files, and filenames no longer holds those files.
      filenames = filenamesHandled;
      mails = mailsHandled;
      // Each handler returns at once when its format is absent. A drop that carries several
      // formats is therefore filed by several handlers one after another.
      await HandleTextDropAsync(e.GetTextDropFormat(payload), os, frame, task.GetThreadSafeCopyObject(os), progress, keyStates.DialogRequested).ConfigureAwait(true);
      await HandleBitmapDropAsync(e.GetBitmapDropFormat(payload), frame, task.GetThreadSafeCopyObject(os), progress, keyStates.DialogRequested).ConfigureAwait(true);
      await HandleFileContentsAsync(e.GetFileContentsDropFormat(payload), os, frame, task.GetThreadSafeCopyObject(os), keyStates, progress).ConfigureAwait(true);
      // Takes progress.Filed as the four handlers above left it.
      dropResult = progress.Filed;
    }
    finally
    {
      // The finally closes the wait form even when a handler throws. The mail phase and the
      // refresh below run without it.
      if (waitForm is not null)
        waitForm.Dispose();
    }

    // Mails are filed in object spaces of their own, so a drop of mails alone leaves os unmodified.
    if (os.IsModified || mails?.Count > 0)
    {
      var newTaskEntryOids = new List<Guid>();

      if (mails?.Count > 0)
      {
        // && binds tighter than ||. Shift alone therefore always moves; otherwise the global
        // setting applies unless Ctrl is pressed. Example: setting on, Ctrl, no Shift gives false;
        // setting off with Shift gives true.
        bool moveInputToElledexEMail = GlobalConfig.Instance.MoveToElledexEMail && !keyStates.CtrlPressedAndAllowed || keyStates.ShiftPressedAndAllowed;

        // E-Mail-Ablagen aus dem Drop und aus Datei-Inhalten teilen sich den Ablauf (HandleMailsAsync).
        await HandleMailsAsync(os, frame, task.GetThreadSafeCopyObject(os), keyStates, moveInputToElledexEMail, mails, progress).ConfigureAwait(true);
      }
      else
      {
        // The TaskEntry object space is created before os commits and refreshed after it. Its
        // modified objects that are still new then supply the oids that the view refresh
        // highlights.
        var transactionOS = frame.Application.CreateObjectSpace(typeof(TaskEntry));
        os.CommitChanges();
        transactionOS.Refresh();

        newTaskEntryOids.AddRange(transactionOS.ModifiedObjects.Cast<object>().OfType<TaskEntry>().Where(x => x.IsNewObject).Select(x => x.Oid));

        transactionOS.CommitChanges();
      }

      // The updater gets an object space and task copy of its own, separate from os after its
      // commits.
      var updaterOS = frame.Application.CreateObjectSpace();
      new WinTaskViewUpdater(frame, updaterOS, task.GetThreadSafeCopyObject(updaterOS))
      .Refresh(newTaskEntryOids);
    }

    return dropResult;
  }

  /// <summary>
  /// Splits the dropped files into mail files, which become MailItems appended to mails, and other
  /// files, which are filed at once. With a move effect, the mail files are first copied into a
  /// temp folder, and the read mails take ownership of those copies.
  /// </summary>
  static async Task<(List<string>? Files, List<MailItem>? Mails)> HandleFileDropAsync(
      DragEventArgs e,
      DropPayload payload,
      Frame frame,
      IObjectSpace os,
      BusinessObjects.Task task,
      DropModifiers keyStates,
      List<string>? filenames,
      List<MailItem>? mails,
      DropProgress progress,
      Action<string, string, bool>? setProgress = null)
  {
    // Sets e.Effect from the global config before MailTempFolder.UseTempCopy reads it below.
    DropEffectResolver.FromGlobalConfig().Apply(e);

    if (filenames is null || filenames.Count < 1)
      filenames = payload.Files.ToList();

    // A path counts as a mail file only with a mail extension and an existing file. Missing paths
    // with a mail extension stay among the other files.
    var msgFiles = filenames.Where(f => MailFormatDetector.HasMailExtension(f) && File.Exists(f)).ToList();

    var readHere = new List<MailItem>();

    if (msgFiles.Count > 0)
    {
      // The list is created only when mail files exist, so a caller's null mails stays null
      // otherwise.
      mails ??= [];

      var readOptions = new MailReadOptions(keyStates.AltPressedAndAllowed);
      var mailSources = frame.Application.ServiceProvider.GetRequiredService<IMailSourceFactory>();

      // Nur Verschieben legt eine lokale Kopie an, die übernommen und am Ende gelöscht wird.
      // Kopieren (Strg) und Link lassen die Quelle am Platz.
      var useTempCopy = MailTempFolder.UseTempCopy(e.Effect);
      // The copy runs on a pool thread. sources are the temp copies when moving and the original
      // paths otherwise.
      var sources = useTempCopy ? await Task.Run(() => MailTempFolder.CopyToNewFolder(msgFiles)) : msgFiles;

      for (var i = 0; i < sources.Count; i++)
      {
        try
        {
          var read = await mailSources.FromFile(sources[i]).GetMailsAsync(readOptions);
          // |= keeps an ownership flag the reader already set when no temp copy is used.
          foreach (var x in read)
            x.OwnsSourceFile |= useTempCopy;

          // readHere keeps the mails read in this call, separate from the caller's mails, so
          // cleanup touches only them.
          readHere.AddRange(read);

          // Übernimmt keine gelesene Mail die lokale Kopie, wird sie verworfen.
          if (useTempCopy && !read.Any(x => string.Equals(x.SourceFilePath, sources[i], StringComparison.OrdinalIgnoreCase)))
            MailTempFolder.Discard(sources[i]);
        }
        catch when (useTempCopy)
        {
          // On a read failure with temp copies, every copy in sources is discarded, including
          // those already taken by mails read before. The owned files of those mails are then
          // dropped and the exception rethrown. Without temp copies, the exception is not caught
          // here.
          for (var j = 0; j < sources.Count; j++)
            MailTempFolder.Discard(sources[j]);

          readHere.ForEach(x => x.DiscardOwnedTempFiles());
          throw;
        }
      }

      mails.AddRange(readHere);
      // Except is a set operation, so besides removing the mail files it also collapses duplicate
      // paths among the remaining files.
      filenames = filenames.Except(msgFiles).ToList();
    }

    // A drop of mail files only ends here, and FileOtherFilesAsync is not called.
    if (filenames.Count == 0)
      return (filenames, mails);

    try
    {
      // The filter below catches only when mails were read in this call. Otherwise the exception
      // passes through untouched.
      await FileOtherFilesAsync(e, frame, os, task, keyStates, filenames, progress, setProgress);
    }
    catch when (readHere.Count > 0)
    {
      // Die Mails zur Ablage übernehmen ihre Temp-Dateien erst später; scheitert die Ablage der Dateien davor,
      // räumen sie sie nie auf.
      readHere.ForEach(x => x.DiscardOwnedTempFiles());
      throw;
    }

    return (filenames, mails);
  }

  /// <summary>
  /// Passes the remaining files to the task's FileTaskFileAsync, using the drop's frame and object
  /// space.
  /// </summary>
  static async Task FileOtherFilesAsync(
      DragEventArgs e,
      Frame frame,
      IObjectSpace os,
      BusinessObjects.Task task,
      DropModifiers keyStates,
      List<string>? filenames,
      DropProgress progress,
      Action<string, string, bool>? setProgress)
  {
    // Bewusst OHNE ConfigureAwait(false): FileTaskFileAsync nutzt Office-Interop, das einen STA-Thread braucht.
    await task.FileTaskFileAsync(frame, os, filenames!);
  }

  // Legt eine Liste von Mails ab: erst erkennen, welche schon abgelegt sind, dann verlinken oder ablegen.
  static async Task HandleMailsAsync(
      IObjectSpace os,
      Frame frame,
      BusinessObjects.Task task,
      DropModifiers keyStates,
      bool moveInputToElledexEMail,
      List<MailItem> mails,
      DropProgress progress,
      Action<string, string, bool>? setProgress = null,
      bool markInOutlook = true)
  {
    // Same formula as in DoDragDrop. The file-contents path passes moveInputToElledexEMail false,
    // so there only Shift turns it on, and with markInOutlook false it is never applied to
    // Outlook.
    var deleteMails = moveInputToElledexEMail && !keyStates.CtrlPressedAndAllowed || keyStates.ShiftPressedAndAllowed;
    var filingService = frame.Application.ServiceProvider.GetRequiredService<IMailFilingService>();
    var filedMailFinder = frame.Application.ServiceProvider.GetRequiredService<IFiledMailFinder>();
    var linkService = frame.Application.ServiceProvider.GetRequiredService<IMailLinkService>();
    // Built once and carried into every filing request of this call.
    var isWatchedFolder = Elledex.Module.Win.Controllers.FileImportController.CreateWatchedFolderCheck();
    var messaging = frame.Application.ServiceProvider.MessagingService;
    var encryptedFormat = GlobalConfig.Instance.EncryptedMailStorage.ToSaveFormat();
    // mailIndex and mailTotal are shared by the local functions below to build the "mail n of m"
    // progress text.
    var mailIndex = 0;
    var mailTotal = 0;

    // filedMails holds every mail treated as handled: filed, already in the target task, or
    // linked. It drives the Outlook marking, and its mails are spared by DiscardUnfiledMails. The
    // string lists collect subjects for the messages at the end.
    var filedMails = new List<MailItem>();
    var skippedSubjects = new List<string>();
    var failures = new List<string>();
    var alreadyFiledSubjects = new List<string>();
    var newEntryOids = new List<Guid>();

    try
    {
      var toFile = await CollectMailsToFileAsync();

      mailTotal = toFile.Count;
      // Total grows only by the mails still to file. Links add their own count inside
      // AskLinkOrShowFiledElsewhereAsync.
      progress.Total += mailTotal;

      if (toFile.Count > 0)
        await GetFilePathOptionsWithAutomaticDialogForAllMailsAsync(toFile);
    }
    catch (OperationCanceledException)
    {
      // Abgebrochen: erst die bereits geparkten Mails räumen, dann den Hinweis zum Rest.
      if (filedMails.Count > 0)
        RefreshAndMarkFiledMails(frame, os, task, filedMails, newEntryOids, deleteMails, setProgress, markInOutlook);
      DiscardUnfiledMails(mails, filedMails);
      ShowFilingFollowUp();
      throw;
    }
    catch (Exception)
    {
      // Schon geparkte Mails sitzen korrekt im Auftrag – Ordner und Grid anstoßen, egal ob Mail gelöscht oder nur markiert wird.
      try
      {
        // For any other error, no messages are shown. A failure during refresh or marking is
        // saved, so the original exception is the one rethrown.
        if (filedMails.Count > 0)
          RefreshAndMarkFiledMails(frame, os, task, filedMails, newEntryOids, deleteMails, setProgress, markInOutlook);
      }
      catch (Exception ex) { ex.Save(); }

      DiscardUnfiledMails(mails, filedMails);
      throw;
    }

    // Normal path: refresh and mark, clean up the rest, then show the gathered messages.
    RefreshAndMarkFiledMails(frame, os, task, filedMails, newEntryOids, deleteMails, setProgress, markInOutlook);
    DiscardUnfiledMails(mails, filedMails);
    ShowFilingFollowUp();
    return;

    // Returns the mails still to be filed. When the finder fails, its error is saved and every
    // mail is returned, so all of them take the normal filing path.
    async Task<List<MailItem>> CollectMailsToFileAsync()
    {
      // Erst erkennen, welche E-Mails schon abgelegt sind – auch in anderen Aufgaben.
      // Ein Fehler hier fällt auf den normalen Ablageweg zurück.
      IReadOnlyDictionary<MailItem, IReadOnlyList<FiledMailTask>> filedInTasks;
      try
      {
        setProgress?.Invoke("Prüfe, ob die E-Mails schon abgelegt sind …", "", true);
        filedInTasks = await filedMailFinder.FindAsync(mails, CancellationToken.None);
      }
      catch (Exception _E)
      {
        _E.Save();
        return mails.ToList();
      }

      // Mails, die noch abzulegen sind, vorher sammeln, damit ihre Anzahl feststeht und die Fortschrittsanzeige
      // vollständig offen bleibt. Bereits abgelegte Mails bleiben stehen; den Hinweis dazu gibt es am Ende.
      var toFile = new List<MailItem>();
      var inOtherTasks = new List<(MailItem Mail, IReadOnlyList<FiledMailTask> Tasks)>();
      foreach (var mail in mails)
      {
        var found = filedInTasks.GetValueOrDefault(mail);

        // The decision uses the target task's Oid. A mail already in the target is recorded as
        // handled with no new entry, and its temp files are dropped.
        switch (FiledMailRules.Decide(found, task.Oid))
        {
          case FiledMailDecision.AlreadyInTarget:
            mail.DiscardOwnedTempFiles();
            filedMails.Add(mail);
            alreadyFiledSubjects.Add(mail.Subject);
            continue;

          case FiledMailDecision.InOtherTasks:
            inOtherTasks.Add((mail, found));
            continue;

          default:
            toFile.Add(mail);
            break;
        }
      }

      // The link-or-show question comes before any filing dialog for the remaining mails.
      if (inOtherTasks.Count > 0)
        await AskLinkOrShowFiledElsewhereAsync(inOtherTasks);

      return toFile;
    }

    // Schon geparkte Mails sitzen korrekt im Auftrag – Ordner und Grid anstoßen, egal ob Mail gelöscht oder nur markiert wird.
    static void RefreshAndMarkFiledMails(Frame frame, IObjectSpace os, BusinessObjects.Task task, List<MailItem> filedMails, List<Guid> newEntryOids, bool deleteMails, Action<string, string, bool>? setProgress, bool markInOutlook = true)
    {
      if (filedMails.Count == 0)
        return;

      new WinTaskViewUpdater(frame, os, task).Refresh(newEntryOids);

      if (!markInOutlook)
        return;

      foreach (var m in filedMails.Where(m => !string.IsNullOrEmpty(m.EntryID)))
      {
        setProgress?.Invoke("Verarbeite E-Mails in Outlook", null, true);
        m.MarkOrDeleteMailInOutlook(deleteMails, Elledex.Module.BusinessObjects.Config.GlobalConfig.Instance.DisableOlFlagComplete);
      }
    }

    // Mails gelten als verarbeitet, sobald sie geparkt oder verlinkt sind – die Temp-Dateien der übrigen werden verworfen.
    static void DiscardUnfiledMails(List<MailItem> mails, List<MailItem> filedMails)
    {
      // Every mail not in filedMails loses its owned temp files, including mails skipped, failed,
      // or only shown in other tasks.
      foreach (var mail in mails.Except(filedMails))
        mail.DiscardOwnedTempFiles();
    }

    // Hinweise am Ende gesammelt anzeigen, statt jeden Fall einzeln zu melden.
    void ShowFilingFollowUp()
    {
      // The three messages come in a fixed order: mails with no file, failures, then mails already
      // filed.
      if (skippedSubjects.Count > 0)
        messaging.ShowInfoBox(
          "Folgende E-Mails konnten nicht abgelegt werden, weil keine Datei vorliegt: " + skippedSubjects.ConcatWith("; "),
          "Hinweis");

      if (failures.Count > 0)
        messaging.ShowInfoBox(
          "Folgende E-Mails konnten nicht abgelegt werden:" + Environment.NewLine + failures.ConcatWith(Environment.NewLine),
          "Hinweis");

      if (alreadyFiledSubjects.Count > 0)
        messaging.ShowInfoBox(MailFilingFollowUp.DescribeAlreadyFiled(alreadyFiledSubjects), "Hinweis");
    }

    // Bereits in anderen Aufgaben abgelegte Mails: verlinken oder die Aufgaben anzeigen.
    async Task AskLinkOrShowFiledElsewhereAsync(List<(MailItem Mail, IReadOnlyList<FiledMailTask> Tasks)> inOtherTasks)
    {
      // setProgress is called with false before the question is shown.
      setProgress?.Invoke(string.Empty, string.Empty, false);

      var choice = await messaging.GetUserChoiceAsync(
        FiledMailRules.AskLinkOrShow(inOtherTasks.Select(x => (x.Mail.Subject, x.Tasks)).ToList()),
        "Bereits abgelegt",
        FiledMailRules.LinkOptions);

      // Only Link and Show act; any other answer leaves the mails unfiled, and they are cleaned up
      // later.
      switch (FiledMailRules.ParseLinkChoice(choice))
      {
        case FiledMailLinkChoice.Link:
          {
            // Je Mail reicht ein Eintrag.
            var linkable = inOtherTasks.Select(x => (x.Mail, Entry: FiledMailRules.PickEntryToLink(x.Tasks))).ToList();

            foreach (var (mail, _) in linkable.Where(x => x.Entry is null))
              failures.Add(mail.Subject + ": Es wurde kein Eintrag zum Verlinken gefunden.");

            linkable = linkable.Where(x => x.Entry is not null).ToList();
            if (linkable.Count == 0)
              break;

            // Total first rises by every linkable mail and is lowered again for each duplicate
            // entry below.
            progress.Total += linkable.Count;
            setProgress?.Invoke($"{linkable.Count} E-Mail(s) verlinken", "", true);

            // A link error is saved, but each mail's outcome is read from the Linked map, keyed by
            // the source entry oid.
            var linkResult = await linkService.LinkAsync(task.Oid, linkable.Select(x => x.Entry!.EntryOid).ToList(), CancellationToken.None);
            if (linkResult.Error is not null)
              linkResult.Error.Save();

            var linkedTasks = new HashSet<Guid>();
            foreach (var (mail, entry) in linkable)
            {
              if (linkResult.Linked.TryGetValue(entry!.EntryOid, out var newEntryOid))
              {
                mail.DiscardOwnedTempFiles();
                filedMails.Add(mail);

                // Derselbe Eintrag wird nur einmal verlinkt.
                if (!linkedTasks.Add(entry.EntryOid))
                {
                  progress.Total--;
                  alreadyFiledSubjects.Add(mail.Subject);
                }
                else
                {
                  newEntryOids.Add(newEntryOid);
                  progress.Filed++;
                }
              }
              else
              {
                // Mails missing from Linked get the link error's message or a generic text.
                failures.Add(mail.Subject + ": " + (linkResult.Error?.Message ?? "Der Eintrag ließ sich nicht verlinken."));
              }
            }

            break;
          }
        case FiledMailLinkChoice.Show:
          // Opens each task holding these mails once. The mails themselves are not filed here.
          frame.Application.OpenTasks(inOtherTasks.SelectMany(x => x.Tasks).Select(x => x.TaskOid).Distinct());
          break;
      }
    }

    // Resolves the first mail through the file path dialog, then decides whether the other mails
    // reuse its choice without asking. toFile must not be empty; the caller checks its count
    // first.
    async Task GetFilePathOptionsWithAutomaticDialogForAllMailsAsync(List<MailItem> toFile)
    {
      var firstMail = toFile[0];
      // Encryption is resolved before the presets read the mail's source path and subject.
      await firstMail.ResolveEncryptionAsync(messaging, encryptedFormat, keyStates.AltPressedAndAllowed).ConfigureAwait(true);

      FilePathOptions fpoPresets = new FilePathOptions();
      fpoPresets.Task = os.GetObject<BusinessObjects.Task>(task);
      fpoPresets.Contact = os.GetObject<BusinessObjects.Contact>(task.Contact);
      fpoPresets.TemplatePath = firstMail.SourceFilePath;
      fpoPresets.DocumentSubject = firstMail.Subject;
      // The first mail's destination is set from the presets before the dialog, which may still
      // replace it through fpo.
      firstMail.DestinationFilePath = fpoPresets.GetFilePath();

      setProgress?.Invoke($"E-Mail {++mailIndex} von {mailTotal}", firstMail.Subject ?? "", true);

      // A null result means the dialog gave no path. The mail is then listed as skipped instead of
      // filed.
      var fpo = await task.GetFilePathOptionsWithAutomaticDialog(frame, firstMail.SourceFilePath, null, firstMail.Subject, false, null, fpoPresets, () => setProgress?.Invoke(string.Empty, string.Empty, false), forceDialog: keyStates.DialogRequested).ConfigureAwait(true);

      if (fpo is not null)
        await FileMailAsync(firstMail, fpo);
      else
        skippedSubjects.Add(firstMail.Subject);

      var policy = frame.Application.ServiceProvider.GetRequiredService<IFilePathDialogPolicy>();
      // filePathDialogRequested comes from the policy for mail drops, given whether the user asked
      // for the dialog.
      var filePathDialogRequested = policy.ShowAlways(FilePathDialogContext.MailDrop, keyStates.DialogRequested);

      // Example: with 3 mails and the dialog requested, the user is asked whether to apply the
      // choice to all. With 5 or more, or with 1 and the dialog requested, automatic is set
      // without asking. With 2 to 4 and no request, the preset stays as it was.
      if (toFile.Count > 1 && toFile.Count < 5 && filePathDialogRequested)
      {
        setProgress?.Invoke($"E-Mail {++mailIndex} von {mailTotal}", firstMail.Subject ?? "", false);
        fpoPresets.UseFilePathOptionsAutomatic = await messaging.GetUserChoiceAsync($"Möchten Sie die Auswahl für alle {toFile.Count} E-Mails übernehmen?", "Bestätigung");
        setProgress?.Invoke($"E-Mail {mailIndex} von {mailTotal}", firstMail.Subject ?? "", true);
      }
      else if (toFile.Count >= 5 || filePathDialogRequested)
      {
        fpoPresets.UseFilePathOptionsAutomatic = true;
      }

      foreach (var mail in toFile)
      {
        // The first mail is skipped by reference, since it was filed above.
        if (mail != firstMail)
        {
          await mail.ResolveEncryptionAsync(messaging, encryptedFormat, keyStates.AltPressedAndAllowed).ConfigureAwait(true);

          setProgress?.Invoke($"E-Mail {++mailIndex} von {mailTotal}", mail.Subject ?? "", true);

          fpo = await task.GetFilePathOptionsWithAutomaticDialog(frame, mail.SourceFilePath, null, mail.Subject, false, null, fpoPresets, () => setProgress?.Invoke(string.Empty, string.Empty, false), forceDialog: keyStates.DialogRequested).ConfigureAwait(true);

          if (fpo is not null)
            await FileMailAsync(mail, fpo);
          else
            skippedSubjects.Add(mail.Subject);
        }
      }

      async Task FileMailAsync(MailItem mail, FilePathOptions fpo)
      {
        setProgress?.Invoke($"E-Mail {mailIndex} von {mailTotal}", mail.Subject ?? "", true);

        // The request carries a snapshot of the path options, so later changes to fpo do not reach
        // a mail that has already been filed.
        var result = await filingService.FileAsync(new MailFilingRequest(task.Oid, mail, fpo.ToSnapshot(), isWatchedFolder));

        if (result.Filed)
        {
          filedMails.Add(mail);
          newEntryOids.AddRange(result.EntryOids);

          // AlreadyFiled still counts as handled and adds its entry oids, but it does not raise
          // Filed.
          if (result.AlreadyFiled)
          {
            // Der Eintrag existierte schon – die temporäre Datei ist hier überflüssig.
            mail.DiscardOwnedTempFiles();
            alreadyFiledSubjects.Add(mail.Subject);
          }
          else
          {
            progress.Filed++;
          }
        }
        else
        {
          result.Error.Save();
          // A mail that was not filed has its error saved and its text listed; it is not retried.
          failures.Add(DescribeFilingFailure(mail, result));
        }
      }
    }
  }

  // Fehlertext je Mail, mit den Dateien, die ohne Eintrag am Ziel liegen geblieben sind.
  internal static string DescribeFilingFailure(MailItem mail, MailFilingResult result)
  {
    // The message is the subject and the error, plus the destinations of any files the rollback
    // left at the target without an entry.
    var msg = mail.Subject + ": " + result.Error.Message;

    if (result.Rollback.NotRestored.Count > 0)
      msg += " Datei(en) ohne Eintrag am Ziel: " + result.Rollback.NotRestored.Select(x => x.Item1.Destination).ConcatWith("; ");

    return msg;
  }

  /// <summary>
  /// Empty or whitespace text is not counted. A data:image URL is decoded and filed as an image
  /// file. Any other text becomes a text entry that is committed at once.
  /// </summary>
  static async Task HandleTextDropAsync(string? txt, IObjectSpace os, Frame frame, BusinessObjects.Task task, DropProgress progress, bool forceDialog = false)
  {
    if (txt.IsEmptyOrWhiteSpace())
      return;

    progress.Total++;

    if (txt.StartsWith("data:image"))
    {
      // Der Dialog und der Eintrag brauchen den UI-Thread (COM-Interop ohne STA-Thread).
      var base64string = txt.Substring(txt.IndexOf(",") + 1);
      var imageBytes = Convert.FromBase64String(base64string);

      using (System.IO.MemoryStream ms = new System.IO.MemoryStream(imageBytes, 0, imageBytes.Length))
      using (System.Drawing.Image image = Image.FromStream(ms))
      {
        if (image is not null)
        {
          // GetTempFileName creates an empty .tmp file. ChangeExtension only changes the name, so
          // the image is saved as a separate .bmp path beside it.
          var imageFile = Path.ChangeExtension(Path.GetTempFileName(), "bmp");
          image.Save(imageFile);
          if (await task.CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(frame, imageFile, forceDialog: forceDialog).ConfigureAwait(true) is not null)
            progress.Filed++;
        }
      }
    }
    else
    {
      // The entry is created in os and linked to the task copy bound to the same space, so the
      // commit writes both.
      TaskEntry taskEntry = os.CreateObject<TaskEntry>();
      taskEntry.Task = os.GetObject(task);
      taskEntry.Contact = taskEntry.Task.Contact;
      taskEntry.Text = txt;

      task.Entries.Add(taskEntry);
      os.CommitChanges();
      progress.Filed++;
    }
  }

  /// <summary>
  /// An empty buffer returns before Total is raised. Otherwise the bytes go to a temp file, and
  /// Filed rises only when an entry comes back.
  /// </summary>
  static async Task HandleBitmapDropAsync(ReadOnlyMemory<byte> bitmapPng, Frame frame, BusinessObjects.Task task, DropProgress progress, bool forceDialog = false)
  {
    // Der Dialog und der Eintrag brauchen den UI-Thread (COM-Interop ohne STA-Thread).
    if (bitmapPng.IsEmpty)
      return;

    progress.Total++;

    string tmpFileName = Path.ChangeExtension(Path.GetTempFileName(), "bmp");
    await File.WriteAllBytesAsync(tmpFileName, bitmapPng.ToArray()).ConfigureAwait(true);

    if (await task.CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(frame, tmpFileName, forceDialog: forceDialog).ConfigureAwait(true) is not null)
      progress.Filed++;
  }

  static async Task HandleFileContentsAsync(IReadOnlyList<DropContent> contents, IObjectSpace os, Frame frame, BusinessObjects.Task task, DropModifiers keyStates, DropProgress progress, Action<string, string, bool>? setProgress = null)
  {
    // The temp folder always exists from here on, and the finally deletes it once filing ends or
    // fails.
    var (tmpFolder, filePaths) = WriteContentsToTempFolder(contents);

    try
    {
      // Mail files are told apart by MailFormatDetector.IsMailFile. Everything else is filed as a
      // document.
      var mailFiles = filePaths.Where(MailFormatDetector.IsMailFile).ToList();
      var documentFiles = filePaths.Except(mailFiles).ToList();

      // Dokumente werden wie normale Datei-Drops abgelegt.
      if (documentFiles.Count > 0)
        await FileDocumentContentsAsync(documentFiles, os, frame, task, keyStates, progress, setProgress).ConfigureAwait(true);

      // E-Mail-Inhalte über den normalen E-Mail-Ablageweg ablegen.
      if (mailFiles.Count > 0)
      {
        var readOptions = new MailReadOptions(keyStates.AltPressedAndAllowed);
        var mailSources = frame.Application.ServiceProvider.GetRequiredService<IMailSourceFactory>();
        var mails = new List<MailItem>();
        foreach (var f in mailFiles)
          mails.AddRange(await mailSources.FromFile(f).GetMailsAsync(readOptions));

        if (mails.Count > 0)
          await HandleMailsAsync(os, frame, task, keyStates, moveInputToElledexEMail: false, mails, progress, setProgress, markInOutlook: false).ConfigureAwait(true);
      }
    }
    finally
    {
      try
      {
        if (Directory.Exists(tmpFolder))
          Directory.Delete(tmpFolder, true);
      }
      catch (Exception _E)
      {
        // An error while deleting the folder is saved rather than thrown, so it cannot hide the
        // filing result.
        _E.Save();
      }
    }
  }

  // Datei-Inhalte als Dokumente ablegen: der Dialog erscheint für das erste Dokument,
  // die übrigen übernehmen dessen Einstellungen.
  static async Task FileDocumentContentsAsync(List<string> documents, IObjectSpace os, Frame frame, BusinessObjects.Task task, DropModifiers keyStates, DropProgress progress, Action<string, string, bool>? setProgress)
  {
    // documents must hold at least one path. Only the first is shown in the dialog.
    var bt = task.GetThreadSafeCopyObject(os);

    // Total rises by every document up front. If the first dialog is cancelled, none of them is
    // filed.
    progress.Total += documents.Count;
    var total = documents.Count;
    var index = 0;

    // The presets start with automatic on and the first file's name as the subject.
    var preSet = new FilePathOptions { Task = bt, Contact = bt.Contact, UseFilePathOptionsAutomatic = true };
    preSet.DocumentSubject = Path.GetFileNameWithoutExtension(documents[0]);
    var firstPath = preSet.GetFilePath();

    setProgress?.Invoke($"Datei {++index} von {total}", Path.GetFileName(documents[0]), true);
    var fpo = await bt.GetFilePathOptionsWithAutomaticDialog(frame, documents[0], null, preSet.DocumentSubject, false, null, preSet,
        () => setProgress?.Invoke(string.Empty, string.Empty, false), forceDialog: keyStates.DialogRequested).ConfigureAwait(true);

    if (fpo is null)
      return;

    // The first document uses the path from the dialog's result.
    var fileTask = task.CreateTaskFileAsync(frame, os, fileInfo: new FileInfo(documents[0]), desiredFileName: fpo.GetFilePath());

    if (await fileTask.ConfigureAwait(true))
      progress.Filed++;

    for (var n = 1; n < total; n++)
    {
      setProgress?.Invoke($"Datei {++index} von {total}", Path.GetFileName(documents[n]), false);

      // Each further document gets a fresh task copy, and fpo is pointed at it before its path is
      // built.
      bt = task.GetThreadSafeCopyObject(os);
      fpo.Task = bt;
      // Die übrigen Dokumente übernehmen das Muster des ersten Dokuments.
      bt.SetDocumentSubject(fpo, documents[n]);
      var path = fpo.GetFilePath();

      // Set after the path is built, so later documents also skip the dialog settings.
      fpo.UseFilePathOptionsAutomatic = true;

      if (await bt.CreateTaskFileAsync(frame, os, fileInfo: new FileInfo(documents[n]), desiredFileName: path).ConfigureAwait(true))
        progress.Filed++;
    }
  }

  // Schreibt Datei-Inhalte (Outlook-Datenobjekt-Inhalt) in einen frischen Temp-Unterordner.
  // Die Caller räumen den Ordner danach in einem finally auf.
  public static (string tmpFolder, IReadOnlyList<string> filePaths) WriteContentsToTempFolder(IReadOnlyList<DropContent> contents)
  {
    // "N" formats the GUID as 32 hex digits with no dashes, giving a fresh folder name for each
    // call.
    var tmpFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(tmpFolder);

    try
    {
      var filePaths = new List<string>(contents.Count);
      foreach (var item in contents)
      {
        // GetFileName strips any folder part from the descriptor name, so every write lands
        // directly in tmpFolder.
        var desired = UniquePath(tmpFolder, Path.GetFileName(item.FileName));
        File.WriteAllBytes(desired, item.Data.Span);
        filePaths.Add(desired);
      }

      return (tmpFolder, filePaths);
    }
    catch
    {
      // On a write failure the folder and any files already written are deleted before the
      // rethrow, so the caller receives no folder to clean up.
      Directory.Delete(tmpFolder, true);
      throw;
    }
  }

  // Suffix „ (2)" etc., falls der Outlook-Dateigruppendeskriptor denselben Dateinamen bei
  // mehreren Items führt (z. B. Mail-Bild "image001.png" + Dokument "image001.png").
  static string UniquePath(string folder, string fileName)
  {
    // Example: with "image001.png" present, the next name tried is "image001 (2).png", then "(3)",
    // until a free name is found.
    var path = Path.Combine(folder, fileName);
    var baseName = Path.GetFileNameWithoutExtension(fileName);
    var ext = Path.GetExtension(fileName);
    var n = 2;
    while (File.Exists(path))
    {
      path = Path.Combine(folder, $"{baseName} ({n}){ext}");
      n++;
    }

    return path;
  }

  public static bool CancelDragDrop(this DragEventArgs e)
  {
    // Only exactly Copy, Move or Link let the drop go on. None, or a combination of flags, counts
    // as cancelled.
    return e.Effect != DragDropEffects.Copy &&
         e.Effect != DragDropEffects.Move &&
         e.Effect != DragDropEffects.Link;
  }

  public static string? TryGetVcfPathFromDragEvent(DragEventArgs e)
  {
    // A null event is an argument error. A missing FileDrop format or no .vcf among the files
    // gives null.
    if (e == null) throw new ArgumentNullException(nameof(e));

    if (!e.Data.GetDataPresent(DataFormats.FileDrop))
      return null;

    e.Data.TryGetData(DataFormats.FileDrop, out string[]? files);

    // The first path ending in .vcf, compared case-insensitively, wins; later vCard files are
    // ignored.
    var vcfPath = files?.FirstOrDefault(f =>
        f.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase));

    return string.IsNullOrWhiteSpace(vcfPath) ? null : vcfPath;
  }

  /// <summary>
  /// Erkennt aus einem DragEventArgs, ob Outlook-Kontakte gezogen wurden, und liefert sie
  /// als DTO-Array zurück. Cascade: COM primär → FileContents → UnicodeText.
  /// Mehrere gezogene Outlook-Kontakte (z. B. aus Kontaktliste) werden unterstützt.
  /// </summary>
  public static async Task<Elledex.Mapi.ContactDto[]> GetContactDtosFromDragEventAsync(DragEventArgs e, XafApplication xafApp)
  {
    if (e == null) throw new ArgumentNullException(nameof(e));

    // Primärpfad: Outlook-COM (alle gezogenen Kontakte)
    var comContacts = await OutlookExtensions.GetOlContactListFromSelectionAsync(noClearSelection: true);
    // A null or empty COM result falls through to reading the event data.
    if (comContacts is { Count: > 0 })
      return comContacts.ToArray();

    // VCF-Inhalt extrahieren: FileContents vor Text, weil Outlook beim Drop aus der Kontaktliste
    // im UnicodeText-Format nur den Anzeigenamen liefert und das rohe VCARD dort nicht vorhanden ist.
    string? vcfContent = null;

    if (e.Data.GetDataPresent("FileContents"))
    {
      // The raw FileContents object is turned into text. Unknown types, or any read error, give
      // null.
      var rawContent = DefaultReadStreamLikeObjectToString(ReadFileContents(e.Data));
      if (rawContent.IsNotEmptyOrWhiteSpace()) vcfContent = rawContent;
    }

    if (vcfContent.IsEmptyOrWhiteSpace() && e.Data.GetDataPresent(DataFormats.UnicodeText))
    {
      if (e.Data.TryGetData(DataFormats.UnicodeText, out string? rawUnicodeText) && rawUnicodeText.IsNotEmptyOrWhiteSpace())
        vcfContent = rawUnicodeText;
    }

    // VCF-Rohdaten parsen und importieren
    if (vcfContent.IsNotEmptyOrWhiteSpace() && vcfContent.IndexOf("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) >= 0)
    {
      // The object space lives only for the import and the DTO conversion.
      using var os = xafApp.CreateObjectSpace(typeof(Contact));
      var contact = OutlookContactImportHelper.TryImportOutlookContactRaw(os, vcfContent);
      if (contact is not null)
      {
        var dto = contact.GetContactDTO();
        return [dto];
      }
    }

    // No COM contacts and no importable vCard give an empty array, never null.
    return [];
  }

  /// <summary>
  /// Tries MemoryStream, then byte[], then string, and returns the first type the data object
  /// yields. It returns null when none matches.
  /// </summary>
  static object? ReadFileContents(IDataObject data)
  {
    // WinForms/Reader liefern je nach Format unterschiedliche Typen
    if (data.TryGetData("FileContents", out MemoryStream? ms))
      return ms;

    if (data.TryGetData("FileContents", out byte[]? bytes))
      return bytes;

    if (data.TryGetData("FileContents", out string? str))
      return str;

    return null;
  }

  /// <summary>
  /// Standard-STREAMDESCRIPTOR → string: Streams/Byte-Arrays zu Text.
  /// UTF-8 zuerst, Default als Fallback.
  /// </summary>
  static string? DefaultReadStreamLikeObjectToString(object? obj)
  {
    try
    {
      if (obj == null)
        return null;

      if (obj is string s)
        return s;

      if (obj is byte[] bytes)
      {
        var utf8 = System.Text.Encoding.UTF8.GetString(bytes);
        if (!string.IsNullOrWhiteSpace(utf8))
          return utf8;
        return System.Text.Encoding.Default.GetString(bytes);
      }

      if (obj is System.IO.Stream stream)
      {
        // Stream ggf. an den Anfang setzen (funktioniert nur, wenn CanSeek)
        if (!stream.CanSeek)
        {
          // A stream that cannot seek is copied into a MemoryStream and read from there once as
          // UTF-8.
          using var wrapper = new MemoryStream();
          try
          {
            stream.Position = 0;
          }
          catch
          {
          }
          stream.CopyTo(wrapper);
          wrapper.Position = 0;
          using var reader = new StreamReader(wrapper, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
          return reader.ReadToEnd();
        }

        // For a seekable stream, the caller's position is restored after each read attempt.
        var pos = stream.Position;
        stream.Position = 0;
        using var r1 = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
        var txt = r1.ReadToEnd();
        stream.Position = pos;
        if (!string.IsNullOrWhiteSpace(txt))
          return txt;

        stream.Position = 0;
        using var r2 = new StreamReader(stream, System.Text.Encoding.Default, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);
        var def = r2.ReadToEnd();
        stream.Position = pos;
        return def;
      }

      return null;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// Shared across all handlers of one drop. Total grows by the items a handler takes on, and Filed
  /// grows by those that actually end up as entries.
  /// </summary>
  sealed class DropProgress
  {
    public int Total { get; set; }
    public int Filed { get; set; }
  }
}
