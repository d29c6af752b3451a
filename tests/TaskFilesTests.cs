using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using Elledex.Module.BusinessObjects.Config;
using Xunit;
using Forms = System.Windows.Forms;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>Files of a task: the actions of the task's entry list, import folders, the mail worker. Part of
/// MailFileTests: one application (the document root and GlobalConfig are process-wide), one test at a time.</summary>
public partial class MailFileTests
{    ShowViewStrategyBase Views => f.App.ShowViewStrategy;

    /// <summary>The user answers the next file or folder dialog with <paramref name="path"/> (a timer of this
    /// thread's message loop fills it in while the dialog is open).</summary>
    static Forms.Timer Answer(string path)
    {
        var user = new Forms.Timer { Interval = 50 };
        var idle = 0;
        user.Tick += (s, e) =>
        {
            var form = Forms.Application.OpenForms.Cast<Forms.Form>().FirstOrDefault(x => x.Modal && x.Visible && x.GetType().Name == "DialogForm");
            if (form == null) return;
            const BindingFlags hidden = BindingFlags.Instance | BindingFlags.NonPublic;
            var dialog = form.GetType().GetField("owner", hidden).GetValue(form);
            if (dialog is Forms.FolderBrowserDialog folder)
            {
                user.Dispose();
                folder.SelectedPath = path;
                form.DialogResult = Forms.DialogResult.OK;
                return;
            }
            // Mono's file dialog: answered some ticks after its folder is read (its reading thread fails on a closed dialog), with its
            // thumbnail thread stopped; the name typed into its box, then "Öffnen".
            var vfs = typeof(Forms.FileDialog).GetField("vfs", hidden).GetValue(dialog);
            if (((Thread)vfs.GetType().GetField("worker", hidden).GetValue(vfs))?.IsAlive == true) idle = 0;
            if (++idle < 3) return;
            var view = typeof(Forms.FileDialog).GetField("mwfFileView", hidden).GetValue(dialog);
            var thumbnails = view.GetType().GetField("thumbCreator", hidden).GetValue(view);
            thumbnails?.GetType().GetMethod("Stop", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(thumbnails, null);
            user.Dispose();
            ((Forms.ComboBox)typeof(Forms.FileDialog).GetField("fileNameComboBox", hidden).GetValue(dialog)).Text = path;
            typeof(Forms.FileDialog).GetMethod("OnClickOpenSaveButton", hidden).Invoke(dialog, new object[] { null, EventArgs.Empty });
        };
        user.Start();
        return user;
    }

    /// <summary>A task detail view with its entry list in a nested frame, as the host nests it, with all controllers.</summary>
    (Frame Entries, IObjectSpace Os) OpenTask(Guid taskOid)
    {
        var os = f.App.CreateObjectSpace(typeof(Task));
        var task = os.GetObjectByKey<Task>(taskOid);
        var window = f.App.CreateWindow(TemplateContext.View, null, true, false);
        window.SetView(f.App.CreateDetailView(os, task, true));
        var nested = f.App.CreateNestedFrame(null, TemplateContext.NestedFrame);
        var member = f.App.TypesInfo.FindTypeInfo(typeof(Task)).FindMember(nameof(Task.Entries));
        var source = f.App.CreatePropertyCollectionSource(os, typeof(Task), task, member, "Task_Entries_ListView");
        nested.SetView(f.App.CreateListView("Task_Entries_ListView", source, false));
        return (nested, os);
    }

    static void Run(Frame frame, string caption, string item = null, params object[] selection)
    {
        ((ListView)frame.View).SetSelection(selection);
        var action = frame.Controllers.Cast<Controller>().SelectMany(c => c.Actions).Single(a => a.Caption == caption && a.Active && a.Enabled);
        action.HandleException += (s, e) => throw new Exception(caption, e.Exception);
        Assert.True(action is SingleChoiceAction choice ? choice.DoExecute(choice.Items.Single(i => i.Caption == item)) : ((SimpleAction)action).DoExecute());
    }

    string NewFile(string name, string text)
    {
        var dir = Path.Combine(f.Root, "src-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A program in PATH under the name the product starts, which
    /// writes its arguments to <paramref name="log"/>.</summary>
    static void FakeProgram(string bin, string name, string log)
    {
        var path = Path.Combine(bin, name);
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" >> '{log}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
    }

    [Fact]
    public void EntryActionsAddConvertCopyPassOnAndOpenFiles()
    {
        var a = f.NewTask("Akte A");
        var b = f.NewTask("Akte B");
        // Every file-path dialog is accepted as proposed; a task lookup picks task B.
        EventHandler<ShowViewEventArgs> user = (s, e) =>
        {
            if (e.ShowViewParameters.CreatedView is ListView lookup)
                lookup.SetSelection(new[] { lookup.ObjectSpace.GetObjectByKey<Task>(b) });
            e.ShowViewParameters.Controllers.OfType<DialogController>().SingleOrDefault()?.AcceptAction.DoExecute();
        };
        Views.ViewShown += user;
        var bin = Path.Combine(f.Root, "bin");
        Directory.CreateDirectory(bin);
        var opened = Path.Combine(bin, "opened.log");
        FakeProgram(bin, "explorer.exe", opened);
        var oldPath = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
        try
        {
            var (entries, os) = OpenTask(a);
            TaskEntry[] Entries(Guid task) { os.Refresh(); return os.GetObjects<TaskEntry>().Where(x => x.Task?.Oid == task).OrderBy(x => x.CreatedOn).ToArray(); }
            TaskEntry Added(int count) { ElledexStart.WaitFor(() => Entries(a).Length == count, pump: Forms.Application.DoEvents); return Entries(a).Last(); }

            // A .pdf and a .docx dragged over the open task's entry list and dropped there become document entries.
            var pdf = NewFile("Scan.pdf", "%PDF-1.4");
            var docx = Path.Combine(Path.GetDirectoryName(pdf), "Vertrag.docx");
            File.WriteAllText(docx, "docx");
            var drop = new Forms.DragEventArgs(new Forms.DataObject(Forms.DataFormats.FileDrop, new[] { pdf, docx }), 0, 0, 0, Forms.DragDropEffects.Copy, Forms.DragDropEffects.None);
            entries.View.CreateControls();
            var rows = ((DevExpress.XtraGrid.GridControl)entries.View.Control).DataGridView;
            // Raised on a pool thread without a context (not one an earlier form left there): the drop's continuations run on the pool.
            System.Threading.Tasks.Task.Run(() => ElledexStart.WithoutContext(() =>
            {
                foreach (var raise in new[] { "OnDragOver", "OnDragDrop" })
                    typeof(Forms.Control).GetMethod(raise, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(rows, new object[] { drop });
            })).Wait();
            Assert.Equal(Forms.DragDropEffects.Copy, drop.Effect);
            Added(2);
            Assert.Equal(new[] { "Pdf", "Word" }, Entries(a).Select(x => x.Type.ToString()));
            Assert.All(Entries(a), x => Assert.True(x.File is Document && File.Exists(x.FilePath)));

            // "Datei / Ordner hinzufügen": a file (copied into the task's folder), a folder link, a file link, the file of the import folder (moved).
            var txt = NewFile("Brief.txt", "Sehr geehrte Damen");
            using (Answer(txt)) Run(entries, "Datei / Ordner hinzufügen", "Datei hinzufügen");
            var letter = Added(3);
            Assert.StartsWith(f.Root, letter.FilePath);
            Assert.NotEqual(txt, letter.FilePath);
            Assert.True(File.Exists(txt));
            using (Answer(Path.GetDirectoryName(txt))) Run(entries, "Datei / Ordner hinzufügen", "Ordner hinzufügen");
            Assert.Equal(Path.GetDirectoryName(txt), Added(4).FilePath);
            using (Answer(txt)) Run(entries, "Datei / Ordner hinzufügen", "Link auf Datei hinzufügen");
            Assert.Equal(txt, Added(5).FilePath);
            var importFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElledexFileImport");
            Directory.CreateDirectory(importFolder);
            var import = Path.Combine(importFolder, "Import-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(import, "Import");
            // One file there is taken directly (with other files there the dialog shows the folder: it is answered too).
            using (Answer(import)) Run(entries, "Datei / Ordner hinzufügen", "Datei hinzufügen aus Fileimport-Ordner");
            Assert.Equal("Import", File.ReadAllText(Added(6).FilePath));
            Assert.False(File.Exists(import));

            // "Datei(en) konvertieren": to PDF, two files into one PDF, two files into one zip.
            Run(entries, "Datei(en) konvertieren", "In PDF umwandeln", letter);
            var letterPdf = Added(7);
            Assert.Equal(".pdf", Path.GetExtension(letterPdf.FilePath));
            Assert.Contains("Sehr geehrte Damen", File.ReadAllText(letterPdf.FilePath));
            Run(entries, "Datei(en) konvertieren", "In PDF zusammenführen", letter, letterPdf);
            var merged = Added(8);
            Assert.Equal(".pdf", Path.GetExtension(merged.FilePath));
            // The pages of both: the text's conversion and the PDF.
            var mergedText = File.ReadAllText(merged.FilePath, System.Text.Encoding.GetEncoding(28591));
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(mergedText, @"/Type\s*/Page(?!s)").Count);
            Run(entries, "Datei(en) konvertieren", "In Zip zusammenführen", letter, letterPdf);
            var zip = Added(9);
            // The zip's headers name its files.
            var zipText = File.ReadAllText(zip.FilePath, System.Text.Encoding.GetEncoding(28591));
            Assert.StartsWith("PK", zipText);
            Assert.Contains(Path.GetFileName(letter.FilePath), zipText);
            Assert.Contains(Path.GetFileName(letterPdf.FilePath), zipText);

            // "Eintrag kopieren / duplizieren": a new entry with its own copy of the file.
            Run(entries, "Eintrag kopieren / duplizieren", null, letter);
            var copy = Added(10);
            Assert.NotEqual(letter.FilePath, copy.FilePath);
            Assert.Equal("Sehr geehrte Damen", File.ReadAllText(copy.FilePath));

            // "Eintrag in anderen Vorgang ...": copy, link and move into task B (picked in the lookup).
            Run(entries, "Eintrag in anderen Vorgang ...", "Kopieren", letter);
            Run(entries, "Eintrag in anderen Vorgang ...", "Verlinken", letter);
            Run(entries, "Eintrag in anderen Vorgang ...", "Verschieben", copy);
            ElledexStart.WaitFor(() => Entries(b).Length == 3, pump: Forms.Application.DoEvents);
            var inB = Entries(b);
            Assert.Contains(inB, x => x.Oid == copy.Oid);
            Assert.Contains(inB, x => x.FilePath == letter.FilePath);
            Assert.Contains(inB, x => x.Oid != copy.Oid && x.FilePath != letter.FilePath && File.ReadAllText(x.FilePath) == "Sehr geehrte Damen");
            Assert.Equal(9, Entries(a).Length);

            // "Ordner öffnen" shows the file in the Explorer. A double click opens the file with its program (no detail
            // view): Mono's shell start has no program for documents, its error comes back.
            Run(entries, "Ordner öffnen", null, letter);
            ElledexStart.WaitFor(() => File.Exists(opened), pump: Forms.Application.DoEvents);
            Assert.Equal("/select, " + letter.FilePath, File.ReadAllText(opened).Trim());
            ((ListView)entries.View).SetSelection(new[] { letter });
            View shown = null;
            EventHandler<ShowViewEventArgs> onShown = (s, e) => shown = e.ShowViewParameters.CreatedView;
            Views.ViewShown += onShown;
            Assert.ThrowsAny<System.ComponentModel.Win32Exception>(() => entries.GetController<ListViewProcessCurrentObjectController>().ProcessCurrentObjectAction.DoExecute());
            Views.ViewShown -= onShown;
            Assert.Null(shown);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Views.ViewShown -= user;
        }
    }

    [Fact]
    public async System.Threading.Tasks.Task SentMailIsFiledIntoItsTaskByTheMailWorker()
    {
        var taskOid = f.NewTask("Versand");
        var sp = f.App.ServiceProvider;
        var queueFolder = Path.Combine(f.Root, "MailWorkerItems");
        var errors = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
        // The worker as ApplicationBuilder registers it (its Outlook session on the NetOffice stand-in), with its own
        // queue folder and the start delay and batch window shortened.
        using var worker = new Elledex.Module.Win.Services.MailWorkerService(
            new Elledex.Module.Win.Services.FileMailWorkerItemStore(() => queueFolder, () => false),
            sp.GetRequiredService<Elledex.Module.Win.Services.IMailWorkerOutlookSessionFactory>(),
            () => sp.GetRequiredService<IMailFilingService>(),
            sp.GetRequiredService<Elledex.Module.Win.Services.ITaskViewUpdaterFactory>(),
            errors.Enqueue,
            new Elledex.Module.Win.Services.MailWorkerTimings(TimeSpan.Zero, TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30)));
        await worker.StartAsync(new Elledex.Module.Win.Services.SynchronizationContextUiDispatcher(new SynchronizationContext()));

        // A new mail for the task, written and sent in Outlook: MailSender queues it for the worker.
        using (var os = f.App.CreateObjectSpace(typeof(Task)))
        {
            var sender = new Elledex.Mapi.MailSender(worker);
            var item = new Elledex.Mapi.MailWorkerItem(os.GetObjectByKey<Task>(taskOid), "Angebot") { SendTo = "kunde@example.org", Subject = "Angebot 7" };
            sender.CreateOlMailItem(item, "Guten Tag");
            sender.SendOlMail();
        }

        ElledexStart.WaitFor(() => EntryCount(taskOid) == 1 || !errors.IsEmpty, 20, Forms.Application.DoEvents);
        Assert.Empty(errors);
        using (var os = f.App.CreateObjectSpace(typeof(Task)))
        {
            var entry = os.GetObjects<TaskEntry>().Single(x => x.Task?.Oid == taskOid);
            Assert.Equal("Email", entry.Type.ToString());
            Assert.StartsWith(f.Root, entry.FilePath);
            Assert.Equal("Angebot 7", MailFileReader.Read(entry.FilePath, new MailReadOptions()).Subject);
        }
        // The filed item leaves the queue folder.
        ElledexStart.WaitFor(() => !Directory.Exists(queueFolder) || Directory.GetFiles(queueFolder).Length == 0, pump: Forms.Application.DoEvents);
    }
}
