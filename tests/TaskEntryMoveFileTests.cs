/*
 * Tests moving and renaming the file behind a document task entry, against an in-memory object
 * store and a fresh temporary folder stored as the document root. The fixture is shared by the
 * class, so the root is stored once; each test opens its own object space and builds entries
 * through CreateDocumentEntry. One test drives the controller action through its dialog, the other
 * calls the rename directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Xpo;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Extensions;
using Xunit;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>One application with an in-memory store and a document root folder for the tests.</summary>
public sealed class MoveFileFixture : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps repeated or parallel runs from sharing a root.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "elledex-move-" + Guid.NewGuid().ToString("N"));
    public readonly XafApplication App = new XafApplication();

    public MoveFileFixture()
    {
        Directory.CreateDirectory(Root);
        // The database name is a fresh GUID, so each fixture gets its own in-memory store.
        App.Setup("Elledex", new XPObjectSpaceProvider($"XpoProvider=InMemoryDataStore;Database={Guid.NewGuid():N}", null), new ModuleList(), null);
        using var os = App.CreateObjectSpace(typeof(DocumentPathConfig));
        os.CreateObject<DocumentPathConfig>().RootPath = Root;
        os.CommitChanges();
    }

    public void Dispose()
    {
        App.Dispose();
        // Deletes the root recursively, with every file the tests left in it.
        Directory.Delete(Root, true);
    }
}

public class TaskEntryMoveFileTests : IClassFixture<MoveFileFixture>, IDisposable
{
    private readonly string root;
    private readonly XafApplication app;
    private readonly IObjectSpace os;

    public TaskEntryMoveFileTests(MoveFileFixture fixture)
    {
        app = fixture.App;
        root = fixture.Root;
        os = app.CreateObjectSpace(typeof(TaskEntry));
        FilePathOptions.LoadRootPathSettings(app);
    }

    public void Dispose() => os.Dispose();

    /// <summary>
    /// Two entries created with the same path point at the same file, which is how the move test
    /// checks that linked entries follow the move.
    /// </summary>
    private TaskEntry CreateDocumentEntry(Task task, string path)
    {
        var entry = os.CreateObject<TaskEntry>();
        entry.File = os.CreateObject<Document>();
        entry.File.FullName = path;
        entry.File.FileName = Path.GetFileName(path);
        entry.File.Subject = "Angebot";
        task.Entries.Add(entry);
        return entry;
    }

    [Fact]
    public void MoveFileActionMovesTheFileToTheNameFromTheDialogAndTheEntriesFollow()
    {
        var oldPath = Path.Combine(root, "Angebot.pdf");
        File.WriteAllText(oldPath, "pdf");
        var task = os.CreateObject<Task>();
        task.Subject = "Vorgang";
        var entry = CreateDocumentEntry(task, oldPath);
        // A second entry, in another task, on the same file; after the move its path must equal
        // the moved entry's path.
        var linked = CreateDocumentEntry(os.CreateObject<Task>(), oldPath);
        os.CommitChanges();

        // The entry list of the task detail view, as the host nests it; the dialog is answered
        // with a new file name.
        var controller = app.CreateController<TaskEntryMoveFileControllerWin>();
        var frame = new NestedFrame(app, TemplateContext.NestedFrame, null, new Controller[] { controller });
        var listView = app.CreateListView(os, typeof(TaskEntry), false);
        frame.SetView(listView);
        listView.SetSelection(new[] { entry });
        // Answers the dialog as soon as it is shown by setting the new name without extension and
        // accepting, so no user input is needed.
        app.ShowViewStrategy.ViewShown += (s, e) =>
        {
            ((FilePathOptions)e.ShowViewParameters.CreatedView.CurrentObject).FileName = "Angebot final";
            e.ShowViewParameters.Controllers.OfType<DialogController>().Single().AcceptAction.DoExecute();
        };

        var action = (SimpleAction)controller.Actions.Single(a => a.Caption == "Verschieben / Umbenennen");
        Assert.True(action.DoExecute());

        // The move finishes asynchronously, so the test polls up to 200 times every 50 ms, about
        // ten seconds, until the entry's path changes.
        for (var i = 0; i < 200 && entry.FilePath == oldPath; i++) Thread.Sleep(50);
        // The old extension is kept: "Angebot final" becomes "Angebot final.pdf".
        Assert.Equal(Path.Combine(root, "Angebot final.pdf"), entry.FilePath);
        Assert.Equal("pdf", File.ReadAllText(entry.FilePath));
        Assert.False(File.Exists(oldPath));
        Assert.Equal(entry.FilePath, linked.FilePath);
    }

    [Fact]
    public async System.Threading.Tasks.Task RenameKeepsAnotherFileOnTheTargetAndRefusesAMissingFile()
    {
        var task = os.CreateObject<Task>();
        var entry = CreateDocumentEntry(task, Path.Combine(root, "fehlt.pdf"));
        var fpo = entry.GetFilePathOptionsForSingleOrMultiValue("Angebot");
        ((IObjectSpaceLink)fpo).ObjectSpace = os;
        fpo.FileName = "Brief";

        // The file does not exist yet, so the rename throws and the entry's path stays unchanged.
        await Assert.ThrowsAsync<UserFriendlyException>(() => StaticFilePathOptionsExtensions.RenameForFPOAsync(entry, fpo));
        Assert.Equal(Path.Combine(root, "fehlt.pdf"), entry.FilePath);

        // The file exists now; a different file already lies on the target path and stays.
        File.WriteAllText(entry.FilePath, "neu");
        var target = Path.Combine(root, "Brief.pdf");
        File.WriteAllText(target, "alt");
        await StaticFilePathOptionsExtensions.RenameForFPOAsync(entry, fpo);
        Assert.Equal("alt", File.ReadAllText(target));
        // The target name is taken, so the rename picks "Brief(1).pdf" instead of overwriting the
        // other file.
        Assert.Equal(Path.Combine(root, "Brief(1).pdf"), entry.FilePath);
        Assert.Equal("neu", File.ReadAllText(entry.FilePath));
    }
}
