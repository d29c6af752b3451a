/*
 * Lets users drop files or mail items onto the main window's navigation accordion and feeds them
 * into the file import. On activation it hooks the navigation action's control customization; once
 * the accordion control is created, it enables dropping and subscribes the drag handlers, and
 * deactivation removes both subscriptions. A drop of real files copies them into the import folder
 * and may send the originals to the recycle bin. A drop of virtual file contents writes them to a
 * temp folder and moves the non-mail files into the import folder. Both paths then hand the event
 * and any mail files to FileImportController.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.Templates.Navigation;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Drop;
using Elledex.Module.Win.Drop;
using Microsoft.VisualBasic.FileIO;
using Elledex.Mail;

namespace Elledex.Module.Win.Controllers;

public class NavBarControlDragDropController: BaseControllers.MainWinWindowController
{
    /// <summary>
    /// Caps how many dropped paths or virtual file contents are read per drop; further items are
    /// dropped by Take or by the reader limit without notice.
    /// </summary>
    private const int MaxFilesToProcess = 50;

    public NavBarControlDragDropController()
    {
        TargetWindowType = WindowType.Main;
    }
    /// <summary>
    /// Both fields are kept so OnDeactivated can unsubscribe exactly the handlers that were
    /// attached.
    /// </summary>
    private ShowNavigationItemController controller;
    private XafAccordionControl navBarControl;

    protected override void OnActivated()
    {
        base.OnActivated();
        controller = Frame.GetController<ShowNavigationItemController>();
        if (controller != null)
        {
            controller.ShowNavigationItemAction.CustomizeControl += ShowNavigationItemAction_CustomizeControl;
        }
    }

    /// <summary>
    /// Only the accordion variant of the navigation control gets drop support; any other control is
    /// left unchanged.
    /// </summary>
    private void ShowNavigationItemAction_CustomizeControl(object? sender, CustomizeControlEventArgs e)
    {
        if (e.Control is XafAccordionControl)
        {
            navBarControl = e.Control as XafAccordionControl;
            if (navBarControl != null)
            {
                navBarControl.AllowDrop = true;
                navBarControl.DragDrop += NavBarControl_DragDrop;
                navBarControl.DragOver += NavBarControl_DragOver;
            }
        }
    }

    protected override void OnDeactivated()
    {
        if (controller != null)
        {
            controller.ShowNavigationItemAction.CustomizeControl -= ShowNavigationItemAction_CustomizeControl;
        }
        if (navBarControl != null)
        {
            navBarControl.DragDrop -= NavBarControl_DragDrop;
            navBarControl.DragOver -= NavBarControl_DragOver;
        }
        base.OnDeactivated();
    }

    void NavBarControl_DragOver(object s, DragEventArgs e)
    {
        e.Effect = DragDropExtensions.CheckDragOver(e, Application);
    }

    private async void NavBarControl_DragDrop(object? sender, DragEventArgs e)
    {
        // An empty or whitespace import folder ends the drop silently, before the wait cursor is
        // set, so no cursor reset is needed.
        if (DragDropExtensions.CancelDragDrop(e)) return;

        var fileImportFolder = FileImportController.GetFileImportFolderPath();
        if (fileImportFolder.IsEmptyOrWhiteSpace()) return;

        // Modifier keys are read from the event now, before any awaited work, and later also
        // passed on to the mail import.
        DropModifiers keyStates = DropModifiersWin.From(e);
        bool moveToElledex = GlobalConfig.Instance.MoveToElledexFile;
        // The finally block below restores the cursor whether the drop succeeds, is cancelled or
        // throws.
        Cursor.Current = Cursors.WaitCursor;

        try
        {
            // Starts empty so that, if neither data format matches, the mail import step below is
            // skipped.
            IReadOnlyList<MailDropFile> mailFilesToImport = [];

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                DropEffectResolver.FromGlobalConfig().Apply(e);
                // Only the first MaxFilesToProcess paths are split, with File.Exists as the test;
                // the second group is copied into the import folder and the first is handed on as
                // mail files.
                var (alreadyExistingFiles, filesToCopy) = NavBarMailDrop.SplitFileDrop(
                    e.Data.GetData(DataFormats.FileDrop)!.To<string[]>().Take(MaxFilesToProcess),
                    File.Exists);
                // Originals are removed only when the helper's combination of the allowed Shift
                // state and the MoveToElledexFile setting yields true.
                bool deleteOriginals = NavBarMailDrop.DeleteOriginals(keyStates.ShiftPressedAndAllowed, moveToElledex);

                foreach (var file in filesToCopy)
                {
                    // Only the file name is kept, so two dropped files with the same name but
                    // different folders map to the same target. With AllDialogs the shell shows
                    // its progress and conflict dialogs, and cancelling throws into the catch
                    // below.
                    var target = Path.Combine(fileImportFolder, Path.GetFileName(file));
#pragma warning disable CA1416 // Validate platform compatibility
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(
                        file, target, UIOption.AllDialogs, UICancelOption.ThrowException);
#pragma warning restore CA1416 // Validate platform compatibility

                    // Each original is deleted right after its own copy succeeds, so an exception
                    // leaves that file and all later ones in place.
                    if (deleteOriginals)
                    {
                        DeleteOriginal(file);
                    }
                }

                mailFilesToImport = NavBarMailDrop.ForFileDrop(alreadyExistingFiles, deleteOriginals);
            }
            else if (FileGroupDescriptorName.IsPresent(e.Data) && e.Data.GetDataPresent("FileContents"))
            {
                // Virtual files have no path on disk; their contents are read from the data
                // object, up to MaxFilesToProcess entries.
                var contents = WinFormsDropReader.ReadFileContents(e.Data, MaxFilesToProcess);
                if (contents.Count > 0)
                {
                    // The finally block below deletes the temp folder even when splitting or
                    // moving fails, and only records a failed delete instead of throwing.
                    var (tempFolder, tempFiles) = DragDropExtensions.WriteContentsToTempFolder(contents);
                    try
                    {
                        var (mailDropped, remaining) =
                            NavBarMailDrop.SplitContents(tempFiles, MailFormatDetector.IsMailFile);
                        // Non-mail files are moved, not copied, out of the temp folder into the
                        // import folder.
                        foreach (var file in remaining)
                        {
                            var target = Path.Combine(fileImportFolder, Path.GetFileName(file));
#pragma warning disable CA1416 // Validate platform compatibility
                            Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(
                                file, target, UIOption.AllDialogs, UICancelOption.ThrowException);
#pragma warning restore CA1416 // Validate platform compatibility
                        }

                        mailFilesToImport = NavBarMailDrop.ForContents(mailDropped);
                    }
                    finally
                    {
                        try { Directory.Delete(tempFolder, recursive: true); }
                        catch (Exception ex) { ex.Save(); }
                    }
                }
            }

            // The import controller is offered the raw drop event in every case, whichever branch
            // ran above.
            var fileImportControllerDrop = Frame.GetController<FileImportController>();
            if (fileImportControllerDrop != null)
            {
                await fileImportControllerDrop.TryHandleDragDropContactOrMailAsync(e);
            }

            // Mail files are imported only when at least one was collected, and they carry the
            // modifier keys read at drop time.
            if (mailFilesToImport.Count > 0)
            {
                if (fileImportControllerDrop != null)
                {
                    await fileImportControllerDrop
                        .ImportMailFilesAndOpenTaskAsync(mailFilesToImport, keyStates);
                }
                else
                {
                    // Kein Controller im Frame — Temp-Kopien konservativ verwerfen.
                    foreach (var file in mailFilesToImport.Where(x => x.IsTempCopy))
                    {
                        MailTempFolder.Discard(file.Path);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from copying, moving or importing, including a cancelled shell dialog,
            // is reported with a German message saying the files were not added.
            ex.ShowAndThrowUserFriendlyException(
                $"Die Operation wurde abgebrochen oder es ist ein Fehler aufgetreten." +
                $"{StringExtensions.Repeat(Environment.NewLine, 2)}Datei(en) wurde nicht hinzugefügt.");
        }
        finally
        {
            Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>
    /// Löscht eine im FileDrop gezogene Datei direkt in den Windows-Papierkorb, ohne Nachfrage,
    /// damit die Datei bei Bedarf wiederhergestellt werden kann.
    /// </summary>
    private static void DeleteOriginal(string filePath)
    {
#pragma warning disable CA1416 // Validate platform compatibility
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
            filePath,
            UIOption.OnlyErrorDialogs,
            RecycleOption.SendToRecycleBin);
#pragma warning restore CA1416 // Validate platform compatibility
    }
}
