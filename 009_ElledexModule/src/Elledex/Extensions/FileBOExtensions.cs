/*
 * Creates task entries that carry Document or Email file objects in an XAF object space, and
 * places the files they refer to. For documents, the destination path is taken from
 * FilePathOptions, the template file is copied or moved there, and then an entry is created or
 * reused and filled in. For mails, CreateEmailTaskEntry writes the parent entry through
 * MailEntryWriter, moves the mail file, then moves each attachment and adds one attachment entry
 * per attachment. Only CreateDocumentTaskEntryCopyFileToDestination commits the object space;
 * every other method leaves committing to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Map.Drawing;
using DevExpress.Persistent.Validation;
using DevExpress.RichEdit.Export.OpenXml;
using DevExpress.Utils;
using DevExpress.Utils.Design;
using DevExpress.Utils.Drawing;
using DevExpress.Utils.Extensions;
using DevExpress.Utils.Html;
using DevExpress.Utils.Html.Internal;
using DevExpress.Utils.Win;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraReports.Templates;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.Drawing;
using DevExpress.XtraSpellChecker;
using DevExpress.XtraTab;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Controllers;
using Microsoft365 = OutlookApi.Microsoft365;

namespace Elledex.Extensions;

public static class FileBOExtensions
{
    /// <summary>
    /// Deletes the temp files of the MailItem: its source file when it owns it,
    /// and the extracted attachments. Only paths under the OS temp directory
    /// are ever deleted.
    /// </summary>
    public static void DiscardOwnedTempFiles(this MailItem mail)
    {
        // The source file is deleted only when the mail owns it. Attachments are always handed to
        // DeleteTempFile, which still applies its own temp-directory check.
        if (mail.OwnsSourceFile)
            DeleteTempFile(mail.SourceFilePath);

        if (mail.Attachments != null)
            foreach (var attachment in mail.Attachments)
                DeleteTempFile(attachment);
    }

    /// <summary>
    /// Delete failures such as IOException or UnauthorizedAccessException are swallowed. A locked
    /// file is therefore left in place and the loop in DiscardOwnedTempFiles carries on with the
    /// remaining files.
    /// </summary>
    private static void DeleteTempFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        // Never delete outside %TEMP%.
        var dir = Path.GetDirectoryName(path);
        if (!TempPaths.IsSubdirectoryOfTemp(dir)) return;
        if (File.Exists(path))
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

        // Remove the emptied subdirectory, never the temp directory itself.
        if (TempPaths.IsEmptySubdirectoryOfTemp(dir))
            try { Directory.Delete(dir); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Creates a TaskEntry with a new empty Document in os, sets its mark, contact and direction,
    /// and optionally its creator. It then adds the entry to the task as loaded in os.
    /// </summary>
    internal static TaskEntry CreateNewFileEntry(this Task task, IObjectSpace os, FilePathOptions fpo)
    {
        var entry = os.CreateObject<TaskEntry>();

        var file = os.CreateObject<Document>();
        entry.File = file;

        entry.IsMarked = fpo.EntryIsMarked;

        // fpo.Contact takes precedence over task.Contact. The chosen contact is fetched through
        // os.GetObject so the entry refers to an object from the same object space.
        if (fpo.Contact != null || task.Contact != null)
            entry.Contact = os.GetObject(fpo.Contact ?? task.Contact);

        // Files from the import folder are incoming, all others outgoing
        if (fpo.TemplatePath.StartsWithInvariantCultureIgnoreCase(FileImportController.GetFileImportFolderPath()))
            entry.Direction = EntryDirection.Incoming;
        else
            entry.Direction = EntryDirection.Outgoing;

        // When an entry user is given, CreatedBy is set to that user through the security bypass.
        // CreatedOn is written back with its current value through the same bypass.
        if (fpo.EntryUser != null)
        {
            DevExpress.Persistent.Base.SecuredPropertySetter.SetPropertyValueWithSecurityBypass(entry, "CreatedBy", os.GetObject(fpo.EntryUser));
            DevExpress.Persistent.Base.SecuredPropertySetter.SetPropertyValueWithSecurityBypass(entry, "CreatedOn", entry.CreatedOn);
        }

        // The task is fetched through os so the entry is added to that object space's copy of the
        // task, not to a task from another object space.
        os.GetObject(task).Entries.Add(entry);
        return entry;
    }

    private static TaskEntry CreateOrUpdateEntry(this Task task, IObjectSpace os, FilePathOptions fpo, string destFilePath)
    {
        // When TaskEntryToEdit is set, that entry is reused from os and keeps its existing File
        // object. Otherwise a new entry with a new Document is created. In both cases
        // FillFileEntry then overwrites the file fields.
        var entry = fpo.TaskEntryToEdit != null
            ? os.GetObject(fpo.TaskEntryToEdit)
            : task.CreateNewFileEntry(os, fpo);

        FillFileEntry(entry, os, fpo, destFilePath);
        return entry;
    }

    private static void CopyFileToDestination(string sourceFilePath, string destinationFilePath, bool deleteFileAfterAdding)
    {
        // Move or copy: a source ending in "msg" follows MoveToElledexEMail, any other file
        // follows MoveToElledexFile, and deleteFileAfterAdding forces a move either way. Example:
        // "a.pdf" with MoveToElledexFile false and deleteFileAfterAdding false gets copied.
        var move = (sourceFilePath.ToLower().EndsWith("msg")
                       ? GlobalConfig.Instance.MoveToElledexEMail
                       : GlobalConfig.Instance.MoveToElledexFile) ||
                   deleteFileAfterAdding;

        if (move)
            FileExtensions.MoveFile(sourceFilePath, destinationFilePath);
        else
            FileExtensions.CopyFile(sourceFilePath, destinationFilePath);
    }

    public static void FillFileEntry(this TaskEntry te, IObjectSpace os, FilePathOptions fpo, string destFilePath)
    {
        // Contact is always replaced with fpo.Contact, which overrides the task contact that
        // CreateNewFileEntry may have set.
        te.Contact = os.GetObject(fpo.Contact);
        te.File.FullName = destFilePath;
        te.File.FileName = FileExtensions.GetFileName(destFilePath);
        te.File.Subject = fpo.DocumentSubject.TrimToMaxLength(1000);

        // Entry date priority: an explicit fpo.EntryDate comes first. Otherwise a non-msg file
        // takes its last write time at the destination. A msg file keeps the date the entry
        // already has. The file must already be at destFilePath when this runs.
        if (fpo.EntryDate != default)
            te.EntryDate = fpo.EntryDate;
        else if (!destFilePath.ToLower().EndsWith("msg"))
            te.EntryDate = File.GetLastWriteTime(destFilePath);

        // EntryDirection.None keeps the direction that was already on the entry, whether from
        // CreateNewFileEntry or from the edited entry.
        if (fpo.EntryDirection != EntryDirection.None)
            te.Direction = fpo.EntryDirection;
    }

    public static TaskEntry CreateDocumentTaskEntryCopyFileToDestination(this Task task, IObjectSpace os,
        FilePathOptions fpo, bool deleteFile)
    {
        // The destination is computed once and used both for the file operation and for the entry.
        var destFilePath = fpo.GetFilePath();

        var editing = fpo.TaskEntryToEdit != null;
        // Editing an existing entry always moves the template file rather than copying it.
        CopyFileToDestination(fpo.TemplatePath, destFilePath, editing || deleteFile);

        // This step must come after the copy or move, so FillFileEntry reads the last write time
        // of the file at its destination.
        var entry = task.CreateOrUpdateEntry(os, fpo, destFilePath);
        os.CommitChanges();
        return entry;
    }

    public static TaskEntry CreateDocumentTaskEntry(this Task task, IObjectSpace os, FilePathOptions fpo, string filePath)
    {
        // Throws before any object is created in os.
        if (fpo == null) throw new ArgumentNullException(nameof(fpo));

        // No file is copied or moved here, and TaskEntryToEdit is ignored, so a new entry is
        // always created.
        var entry = task.CreateNewFileEntry(os, fpo);
        entry.FillFileEntry(os, fpo, filePath);
        return entry;
    }

    /// <summary>
    /// Adds an incoming document entry for a file that already lies at its final path; nothing is
    /// copied or moved. The entry gets the task's contact, the file name (without extension) as
    /// subject and the file's last write time as entry date.
    /// </summary>
    public static TaskEntry CreateDocumentTaskEntryIncomming(this Task task, IObjectSpace os, string filePath)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        var osTask = os.GetObject(task);
        var entry = os.CreateObject<TaskEntry>();
        var file = os.CreateObject<Document>();
        entry.File = file;
        if (osTask.Contact != null)
            entry.Contact = osTask.Contact;
        entry.Direction = EntryDirection.Incoming;

        file.FullName = filePath;
        file.FileName = FileExtensions.GetFileName(filePath);
        file.Subject = Path.GetFileNameWithoutExtension(filePath).TrimToMaxLength(1000);
        // When the file is missing, EntryDate stays unset instead of taking the placeholder date
        // that File.GetLastWriteTime returns for missing paths.
        if (File.Exists(filePath))
            entry.EntryDate = File.GetLastWriteTime(filePath);

        osTask.Entries.Add(entry);
        return entry;
    }

    public static IReadOnlyList<TaskEntry> CreateEmailTaskEntry(this FilePathOptions fpo, IObjectSpace os, Task task, MailItem mail, IMailFileSystem? fileSystem)
    {
        // Falls back to SystemMailFileSystem.Instance when no file system is passed, then
        // delegates to the overload that takes a MailFileMover.
        var fs = fileSystem ?? SystemMailFileSystem.Instance;
        return CreateEmailTaskEntry(fpo, os, task, mail, new MailFileMover(fs));
    }

    /// <summary>
    /// Core mail-entry writer, parameterized by move strategy (<see
    /// cref="MailFileMover"/>).
    /// </summary>
    public static IReadOnlyList<TaskEntry> CreateEmailTaskEntry(this FilePathOptions fpo, IObjectSpace os, Task task, MailItem mail, MailFileMover mover)
    {
        // The mover's file system serves both the moves and the FileExists checks that GetFilePath
        // uses, so both act on the same file system.
        var fs = mover.FileSystem;

        // fpo is changed in place: template path, subject and, if it is missing, the contact. The
        // caller sees these changes after the call returns.
        fpo.TemplatePath = mail.SourceFilePath;
        fpo.DocumentSubject = mail.Subject;

        if (fpo.Contact == null)
            fpo.Contact = task.Contact;

        // Determine the final file name of the mail before its entry is written.
        mail.DestinationFilePath = fpo.GetFilePath(fs.FileExists);

        var parentEntry = MailEntryWriter.CreateMailEntry(fpo, os, task, mail);
        var entries = new List<TaskEntry> { parentEntry };

        // The mail file is moved only when its destination differs from its source. OwnsSourceFile
        // is passed through to the mover.
        if (mail.SourceFilePath != mail.DestinationFilePath)
            mover.Move(mail.SourceFilePath, mail.DestinationFilePath,
                       FileExtensions.GetDirectoryName(mail.DestinationFilePath), mail.OwnsSourceFile);

        if (mail.Attachments?.Count > 0)
        {
            var attachmentSubjects = new List<string>();
            foreach (var attachment in mail.Attachments)
            {
                // fpo is reused for every attachment. Resetting FileName lets
                // UpdateFilePathOptions derive the path from that attachment, and after the loop
                // fpo describes the last attachment.
                fpo.FileName = null;
                fpo.UpdateFilePathOptions(attachment, "");
                var destinationAttachment = fpo.GetFilePath(fs.FileExists);
                mover.Move(attachment, destinationAttachment, fpo.DirectoryPath, true);

                // CreateAttachmentEntry sets fpo.EntryDate to one second before the parent entry's
                // date. All attachments therefore get the same date, unless the parent has no
                // date, in which case each one is based on the current time.
                var attachmentEntry = MailEntryWriter.CreateAttachmentEntry(fpo, os, task, parentEntry, mail, destinationAttachment);
                entries.Add(attachmentEntry);
                if (attachmentEntry.File.Subject.IsNotEmptyOrWhiteSpace())
                    attachmentSubjects.Add(attachmentEntry.File.Subject);
            }

            // The attachment list is appended to the parent's Text only when at least one
            // attachment subject is not blank. Example: subjects "Invoice" and "Plan" append
            // TxTBlockAttachments + " Invoice; Plan" as HTML.
            parentEntry.Text += attachmentSubjects.Count > 0
                ? (MiscellaneousExtensions.TxTBlockAttachments + " " + attachmentSubjects.ConcatWith("; ")).ToHtml()
                : string.Empty;
        }

        // The parent mail entry comes first, followed by the attachment entries in attachment
        // order.
        return entries;
    }
}
