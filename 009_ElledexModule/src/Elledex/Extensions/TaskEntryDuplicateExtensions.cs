using System;
using System.IO;
using System.Linq;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Extensions;

/// <summary>
/// Copies of task entries in the same or another task: as a link (the new entry shows the same
/// file) or as a copy with its own copy of the file.
/// </summary>
public static class TaskEntryDuplicateExtensions
{
    /// <summary>Members of a document that identify the stored object itself and are never copied.</summary>
    private static readonly string[] NotCopiedMembers = ["Oid", "GCRecord", "OptimisticLockField"];

    /// <summary>
    /// A new entry in <paramref name="targetTask"/> with the content of <paramref name="entry"/>.
    /// Its document is a new document of the same kind that points to the same file, which makes
    /// the two entries linked (they share the file path). Nothing is committed.
    /// </summary>
    public static TaskEntry CreateLinkedEntry(this TaskEntry entry, IObjectSpace os, Task targetTask)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(targetTask);

        var source = os.GetObject(entry);
        var target = os.GetObject(targetTask);
        var copy = os.CreateObject<TaskEntry>();

        copy.Direction = source.Direction;
        copy.Text = source.Text;
        copy.TemplateIdTextTemplate = source.TemplateIdTextTemplate;
        copy.Subject = source.Subject;
        copy.To = source.To;
        copy.Sender = source.Sender;
        copy.EntryDate = source.EntryDate;
        copy.IsMarked = source.IsMarked;
        // An entry in another task keeps its contact only when there is no task contact to take.
        copy.Contact = source.Contact ?? target.Contact;

        if (source.File != null)
        {
            var document = (Document)os.CreateObject(source.File.GetType());
            var classInfo = source.File.ClassInfo;
            foreach (var member in classInfo.Members.Where(m => m.IsPersistent && !m.IsKey && !m.IsReadOnly && !NotCopiedMembers.Contains(m.Name)))
                member.SetValue(document, member.GetValue(source.File));
            copy.File = document;
        }
        else
        {
            // Entries without a file (notes, phone notes ...) keep their type explicitly.
            copy.Type = source.Type;
        }

        target.Entries.Add(copy);
        return copy;
    }

    /// <summary>
    /// A copy of <paramref name="entry"/> in <paramref name="targetTask"/> with its own copy of the
    /// file, stored where the file options of the target task put it (a free name is chosen when
    /// the path is taken). Entries without a file are copied without one. Nothing is committed.
    /// </summary>
    public static TaskEntry CreateCopiedEntry(this TaskEntry entry, IObjectSpace os, Task targetTask)
    {
        var copy = entry.CreateLinkedEntry(os, targetTask);
        var sourcePath = entry.File?.FullName;
        if (copy.File == null || sourcePath.IsEmptyOrWhiteSpace() || !File.Exists(sourcePath))
            return copy;

        var fpo = new FilePathOptions
        {
            Task = os.GetObject(targetTask),
            Contact = copy.Contact,
        };
        fpo.UpdateFilePathOptions(sourcePath, entry.File.Subject ?? "");
        var destinationPath = fpo.GetFilePath();

        FileExtensions.CopyFile(sourcePath, destinationPath);
        copy.File.FullName = destinationPath;
        copy.File.FileName = FileExtensions.GetFileName(destinationPath);
        return copy;
    }
}
