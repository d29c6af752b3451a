using System;
using System.IO;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Helpers;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.Controllers;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using TaskObject = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>The program started with GlobalConfig.TemplateFolder pointing at a temporary template folder (with its
/// "Seriendruck" folder) and a document root.</summary>
public sealed class WordApp : IDisposable
{
    const string Cs = "XpoProvider=InMemoryDataStore;Database=WordTests";
    public XafApplication App { get; }
    public string Templates { get; } = Path.Combine(Path.GetTempPath(), "word-templates-" + Guid.NewGuid().ToString("N"));
    public string Root { get; }

    public WordApp()
    {
        Directory.CreateDirectory(Path.Combine(Templates, "Seriendruck"));
        ElledexStart.Commit(Cs, uow => new GlobalConfig(uow) { TemplateFolder = Templates });
        App = ElledexStart.Start(Cs);
        App.ShowViewStrategy = new FormlessShowViewStrategy(App);
        Root = ElledexStart.AddDocumentRoot(App, "word");
        // A main window and its form (not shown), without controllers: the views' controllers ask for it.
        ElledexStart.WithoutContext(() => ((DevExpress.ExpressApp.Win.WinWindow)App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[0], false, true)).SetForm(new System.Windows.Forms.Form()));
    }

    public void Dispose()
    {
        App.MainWindow.Close();
        App.Dispose();
        Directory.Delete(Templates, true);
        Directory.Delete(Root, true);
    }
}

public class WordTests : IClassFixture<WordApp>
{
    readonly WordApp f;
    readonly XafApplication app;
    public WordTests(WordApp fixture) => (f, app) = (fixture, fixture.App);

    /// <summary>A Word file of the text followed by the fields, written with the document server.</summary>
    static void Docx(string path, string text, params string[] fields)
    {
        using var server = new DevExpress.XtraRichEdit.RichEditDocumentServer { Text = text };
        foreach (var field in fields) server.Document.Fields.Create(server.Document.Range.End, field);
        server.SaveDocument(path, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
    }

    (Contact, Contact) NewContacts(string lastName)
    {
        using var os = app.CreateObjectSpace(typeof(Contact));
        Contact New(string first)
        {
            var c = os.CreateObject<Contact>();
            (c.FirstName, c.LastName, c.Email1Address, c.LetterTitle) = (first, lastName, first.ToLower() + "@example.org", "Hallo " + first);
            return c;
        }
        var result = (New("Erika"), New("Max"));
        os.CommitChanges();
        return result;
    }

    static ChoiceActionItem Item(SingleChoiceAction action, string caption) => action.Items.Single(x => x.Caption == caption);

    /// <summary>Runs "Word Seriendruck" with a new template of the fields on the contacts selected in the contact list, then
    /// checks Word's merge settings of the document and the data source's sheet (both files are deleted after).</summary>
    void Seriendruck(Contact[] contacts, string[] fields, Action<NetOffice.WordApi.MailMerge, DevExpress.Spreadsheet.Worksheet, string> check)
    {
        var name = "Serienbrief-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Docx(Path.Combine(f.Templates, "Seriendruck", name + ".dotx"), "An ", fields);
        TemplateFolderCaches.MailMerge.Reload().Wait();
        ElledexStart.WithoutContext(() =>
        {
            var os = app.CreateObjectSpace(typeof(Contact));
            var window = app.CreateWindow(TemplateContext.View, null, true, false);
            var list = app.CreateListView(os, typeof(Contact), true);
            window.SetView(list);
            list.CreateControls();
            list.SetSelection(contacts.Select(os.GetObject).ToArray());
            var action = (SingleChoiceAction)window.GetController<ContactWordMailMergeController>().Actions.Single();
            Assert.True(action.Active && action.Enabled, "Word Seriendruck");
            action.DoExecute(Item(action, name + ".dotx"));
            window.Close();
        });

        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var (doc, source) = (Path.Combine(docs, name + ".docx"), Path.Combine(docs, name + ".xlsx"));
        try
        {
            var word = new NetOffice.WordApi.Application();
            var merge = word.Documents.Open(doc).MailMerge;
            using var workbook = new DevExpress.Spreadsheet.Workbook();
            workbook.LoadDocument(source);
            check(merge, workbook.Worksheets["Tabelle1"], source);
            word.Quit();
        }
        finally
        {
            File.Delete(doc);
            File.Delete(source);
        }
    }

    [Fact]
    public void WordSeriendruckMergesTheSelectedContacts()
    {
        var (erika, max) = NewContacts("Merge");
        Seriendruck([erika, max], ["MERGEFIELD Briefanrede", "MERGEFIELD Nachname", "MERGEFIELD Ort"], (merge, sheet, source) =>
        {
            // Word keeps the merge settings in the document: field codes without dots, the sheet of the data source.
            Assert.Equal(new[] { "MERGEFIELD LetterTitle", "MERGEFIELD LastName", "MERGEFIELD MailingAddressCity" }, merge.Fields.Select(x => x.Code.Text.Trim()));
            Assert.Equal(source, merge.DataSource.Name);
            Assert.Equal("SELECT * FROM `Tabelle1$`", merge.DataSource.QueryString);
            Assert.Equal("LetterTitle", sheet.Cells["A1"].Value.Value);
            Assert.Equal(new[] { "Hallo Erika", "Hallo Max" }, new[] { sheet.Cells["A2"].Value.Value, sheet.Cells["A3"].Value.Value }.OrderBy(x => x));
        });
    }

    [Fact]
    public void WordSeriendruckMapsEachFieldBehindLongerAndShorterNames()
    {
        var (erika, _) = NewContacts("Längen");
        using (var os = app.CreateObjectSpace(typeof(Contact)))
        {
            os.GetObject(erika).CompanyName = "Längen GmbH";
            os.CommitChanges();
        }
        // "Vorname" becomes the longer "FirstName", "Firma" the longer "CompanyName", "Nachname" the shorter "LastName".
        Seriendruck([erika], ["MERGEFIELD Vorname", "MERGEFIELD Firma", "MERGEFIELD Nachname", "MERGEFIELD PLZ"], (merge, sheet, source) =>
        {
            Assert.Equal(new[] { "MERGEFIELD FirstName", "MERGEFIELD CompanyName", "MERGEFIELD LastName", "MERGEFIELD MailingAddressZipPostal" }, merge.Fields.Select(x => x.Code.Text.Trim()));
            Assert.Equal(new object[] { "FirstName", "CompanyName", "LastName", "MailingAddressZipPostal", "Erika", "Längen GmbH", "Längen" },
                new[] { "A1", "B1", "C1", "D1", "A2", "B2", "C2" }.Select(c => sheet.Cells[c].Value.Value));
        });
    }

    /// <summary>Runs the choice of the "Dokument" action on the object's detail view.</summary>
    void CreateDocument<T>(object obj, string template) where T : Controller => ElledexStart.WithoutContext(() =>
    {
        var os = app.CreateObjectSpace(obj.GetType());
        var window = app.CreateWindow(TemplateContext.View, null, true, false);
        var view = app.CreateDetailView(os, os.GetObject(obj));
        window.SetView(view);
        view.CreateControls();
        var action = (SingleChoiceAction)window.GetController<T>().Actions.Single();
        Assert.True(action.Active && action.Enabled, "Dokument");
        // The document is opened last: Mono's shell start has no program for documents, its error comes back.
        Assert.ThrowsAny<System.ComponentModel.Win32Exception>(() => action.DoExecute(Item(action, template)));
        window.Close();
    });

    [Fact]
    public void DokumentFromWordAndExcelTemplatesIsFilledAndFiled()
    {
        Docx(Path.Combine(f.Templates, "Brief.docx"), "Betreff: ", "DOCPROPERTY AdrLetterTitle");
        using (var book = new DevExpress.Spreadsheet.Workbook())
        {
            book.Worksheets.Add("Liste").Cells["A1"].Value = "{AdrLetterTitle}!";
            book.SaveDocument(Path.Combine(f.Templates, "Liste.xlsx"));
        }
        TemplateFolderCaches.Documents.Reload().Wait();
        var (erika, _) = NewContacts("Dokument");
        TaskObject task;
        using (var os = app.CreateObjectSpace(typeof(TaskObject)))
        {
            task = os.CreateObject<TaskObject>();
            (task.Subject, task.Contact) = ("Angebot", os.GetObject(erika));
            os.CommitChanges();
        }

        // Word on the task: a new document entry of the task, with the subject as title and the contact's greeting as a property.
        // (A template of the old binary kind is read and written as binary Word, not as OpenXml.)
        Assert.Equal(DevExpress.XtraRichEdit.DocumentFormat.Doc, Elledex.Extensions.DocumentExtensions.GetDocumentFormat("Brief.doc"));
        CreateDocument<DocumentTemplateTaskController>(task, "Brief.docx");
        using var check = app.CreateObjectSpace(typeof(TaskObject));
        var entry = check.GetObjectByKey<TaskObject>(task.Oid).Entries.Single();
        using var word = new DevExpress.XtraRichEdit.RichEditDocumentServer();
        word.LoadDocument(entry.FilePath);
        Assert.Equal("Hallo Erika", word.Document.CustomProperties["AdrLetterTitle"]);
        Assert.Equal("Angebot", word.Document.DocumentProperties.Title);
        // The document property field shows the greeting.
        Assert.Equal("Betreff: Hallo Erika", word.Text);

        // Excel on the contact: the placeholders of the cells are filled, the workbook lies in the contact's folder.
        CreateDocument<DocumentTemplateContactController>(erika, "Liste.xlsx");
        using var book2 = new DevExpress.Spreadsheet.Workbook();
        book2.LoadDocument(Directory.GetFiles(f.Root, "Liste_*.xlsx", SearchOption.AllDirectories).Single());
        Assert.Equal("Hallo Erika!", book2.Worksheets["Liste"].Cells["A1"].Value.Value);
    }

    [Fact]
    public void EmailDraftGetsTheSalutationThroughWordAtItsPlaceholder()
    {
        var (erika, _) = NewContacts("Entwurf");
        EmailDraftDocument draft;
        using (var os = app.CreateObjectSpace(typeof(TaskObject)))
        {
            var task = os.CreateObject<TaskObject>();
            (task.Subject, task.Contact) = ("Rückfrage", os.GetObject(erika));
            // The draft as "E-Mail-Entwurf" stores it; its text holds the placeholder of the greeting.
            draft = os.CreateObject<EmailDraftDocument>();
            draft.Task = task;
            draft.EmailDialogOptionsJSON = new EmailDialogOptions { MailType = MailType.Email, FilePathOptions = new FilePathOptions { Task = task } }.SaveToString();
            (draft.Subject, draft.ToAddress, draft.FullBody, draft.AttachmentsJSON) = ("Rückfrage Entwurf", erika.Email1Address, true, "[]");
            draft.Text = "Vorab per E-Mail:\n{AdrLetterTitle}danke für Ihren Anruf.";
            os.CommitChanges();
        }
        ElledexStart.WithoutContext(() =>
        {
            var os = app.CreateObjectSpace(typeof(EmailDraftDocument));
            var window = app.CreateWindow(TemplateContext.View, null, true, false);
            window.SetView(app.CreateDetailView(os, os.GetObject(draft)));
            window.GetController<EmailDraftDocumentSendMailDetailViewControllerWin>().SendMailAction.DoExecute();
        });

        var sent = new NetOffice.OutlookApi.Application().Session.GetDefaultFolder(NetOffice.OutlookApi.Enums.OlDefaultFolders.olFolderSentMail)
            .Items.OfType<NetOffice.OutlookApi.MailItem>().Single(x => x.Subject == "Rückfrage Entwurf");
        Assert.Matches(@"^Vorab per E-Mail:\s+Hallo Erika,\s+danke für Ihren Anruf\.", sent.Body);
        sent.Delete();
        var store = app.ServiceProvider.GetRequiredService<IMailWorkerItemStore>();
        var queued = ElledexStart.QueuedMail(store, draft.Task.Oid);
        store.DeleteAsync(queued).Wait();
    }
}
