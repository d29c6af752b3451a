using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DevExpress.AIIntegration;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using Elledex.AiServer;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Helpers;
using Microsoft.Extensions.AI;
using Xunit;

namespace Elledex.Tests;

/// <summary>The program started with the AI settings of GlobalConfig pointing at the chat stand-in on 127.0.0.1.</summary>
public sealed class AiAndM365App : IDisposable
{
    public const string Cs = "XpoProvider=InMemoryDataStore;Database=AiAndM365Tests";
    public OpenAiChatServer Ai { get; } = new OpenAiChatServer(_ => "{\"TitleAcademic\":\"Dr.\"}");
    public XafApplication App { get; }

    public AiAndM365App()
    {
        ElledexStart.Commit(Cs, uow => new GlobalConfig(uow) { AiModel = "gpt-4.1", AiEndpoint = Ai.Url });
        App = ElledexStart.Start(Cs);
        App.ShowViewStrategy = new ShowViewStrategyBase(App);
        // The document root's ".Logs" is the logging folder (trace log, AD import log), set up as Program.Main does.
        ElledexStart.AddDocumentRoot(App, "AiAndM365");
        Elledex.Module.ElledexTracing.ConfigureAndInitTrace(null);
    }

    public void Dispose()
    {
        App.Dispose();
        Ai.Dispose();
    }
}

public class AiAndM365Tests : IClassFixture<AiAndM365App>
{
    readonly AiAndM365App f;
    public AiAndM365Tests(AiAndM365App fixture) => f = fixture;

    static void WaitFor(Func<bool> condition, Action pump = null)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            pump?.Invoke();
            Thread.Sleep(50);
        }
    }

    static string Ask(params ChatMessage[] messages) =>
        System.Threading.Tasks.Task.Run(() => AIExtensionsContainerDesktop.Default.ChatClient.GetResponseAsync(messages)).Result.Text;

    [Fact]
    public void SmartPasteOfAContactGoesToTheConfiguredEndpointAndFillsTitleAndPhones()
    {
        Assert.Contains(f.App.Modules, m => m is DevExpress.ExpressApp.AIIntegration.Win.AIIntegrationWindowsFormsModule);
        using (var os = f.App.CreateObjectSpace(typeof(TitleAcademic)))
        {
            os.CreateObject<TitleAcademic>().Name = "Dr.";
            os.CommitChanges();
        }
        var ui = new TestThreadContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);
        var contactOs = f.App.CreateObjectSpace(typeof(Contact));
        var contact = contactOs.CreateObject<Contact>();
        var window = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<ContactSmartPasteController>() }, false, false);
        window.SetView(f.App.CreateDetailView(contactOs, contact));
        SynchronizationContext.SetSynchronizationContext(previous);
        try
        {
            // Smart Paste as the editors send it: the field list, then the pasted text.
            string answer = Ask(new ChatMessage(ChatRole.System, "Fill the form. FIELD TitleAcademic: academic title"),
                new ChatMessage(ChatRole.User, "USER_DATA: Dr. Erika Muster\nTel. 0711 123456\nFax: 0711 123457\nMobil: 0171 2345678"));
            Assert.Equal("{\"TitleAcademic\":\"Dr.\"}", answer);
            Assert.True(f.Ai.Requests.TryTake(out var request, 1000));
            Assert.Contains("\"model\":\"gpt-4.1\"", request);
            Assert.Contains("USER_DATA: Dr. Erika Muster", request);
            WaitFor(() => contact.PhoneNumbers.Count == 3, ui.Run);
            Assert.Equal("Dr.", contact.TitleAcademic);
            Assert.Equal(new[] { "Business:+49 (711) 12 34 56", "FaxBusiness:+49 (711) 12 34 57", "Mobile:+49 (171) 23 45 67 8" }.OrderBy(x => x),
                contact.PhoneNumbers.Select(p => p.PhoneType + ":" + p.Number).OrderBy(x => x));
        }
        finally
        {
            window.Close();
        }
    }

    [Fact]
    public void TheFilterEditorOfAListViewLimitsTheColumnsSentToTheModelToTheVisibleOnes()
    {
        var window = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<ListViewAiFilterContextController>() }, false, false);
        var list = f.App.CreateListView(f.App.CreateObjectSpace(typeof(Contact)), typeof(Contact), true);
        // The host's list grid is a plain DataGridView: the list view gets its grid editor with columns as XAF's WinForms host gives it.
        var editor = new GridListEditor(list.Model);
        list.Editor = editor;
        editor.CreateControls();
        editor.GridView.Columns.AddVisible("FullName", "Name");
        editor.GridView.Columns.AddVisible("Email", "E-Mail");
        editor.GridView.Columns.AddField("Notes").Visible = false;
        editor.GridView.Columns.AddVisible("City", "Ort");
        window.SetView(list);
        list.CreateControls();
        var grid = editor.GridView;
        grid.FilterEditorCreated += (_, e) => e.ShowFilterEditor = false;
        grid.ShowFilterEditor(null);
        Assert.True(AiFilterContext.VisibleColumns.SetEquals(new[] { "FullName", "Name", "Email", "E-Mail", "City", "Ort" }));
        window.Close();

        string Filter(params string[] columns)
        {
            f.Ai.Requests.TryTake(out _);
            Ask(new ChatMessage(ChatRole.System, "Build a filter. The following columns are available: " + string.Join(" ||| ", columns)
                + "; The following constants are available: Today"), new ChatMessage(ChatRole.User, "alle aus Stuttgart"));
            Assert.True(f.Ai.Requests.TryTake(out var request, 1000));
            return request;
        }
        // Hidden columns and the nested levels of visible ones are dropped.
        var sent = Filter("[Name] a -> Children: [Sub] s", "[Email] b", "[Notes] h", "[Ort] c");
        Assert.Contains("available: [Name] a ||| [Email] b ||| [Ort] c; The following constants", sent);
        Assert.DoesNotContain("Notes", sent);
        Assert.DoesNotContain("Children", sent);
        // Fewer than three visible columns: the list belongs to another grid and goes out as it was.
        sent = Filter("[Name] a", "[Other] o", "[Notes] h");
        Assert.Contains("available: [Name] a ||| [Other] o ||| [Notes] h; The following constants", sent);
    }

    [Fact]
    public void TheProviderComesFromTheEnvironmentBeforeTheConfigurationAndAWrongOneLeavesAiOff()
    {
        using var other = new OpenAiChatServer(_ => "von der Umgebung");
        var log = Path.Combine(Path.GetTempPath(), "Elledex-AI.log");
        bool Build(string provider, string model, string endpoint)
        {
            Environment.SetEnvironmentVariable("ELLEDEX_AI_PROVIDER", provider);
            Environment.SetEnvironmentVariable("ELLEDEX_AI_MODEL", model);
            Environment.SetEnvironmentVariable("ELLEDEX_AI_ENDPOINT", endpoint);
            Environment.SetEnvironmentVariable("ELLEDEX_AI_KEY", provider == "anthropic" ? "sk-ant-test" : null);
            using var app = Elledex.Win.ApplicationBuilder.BuildApplication(AiAndM365App.Cs, true);
            return app.Modules.Any(m => m is DevExpress.ExpressApp.AIIntegration.Win.AIIntegrationWindowsFormsModule);
        }
        try
        {
            // The environment's endpoint wins over the stored one (Azure OpenAI's v1 path).
            Assert.True(Build(null, null, other.Url.Replace("/v1", "/openai/v1/")));
            Assert.Equal("von der Umgebung", Ask(new ChatMessage(ChatRole.User, "Hallo")));
            Assert.True(other.Requests.TryTake(out var request, 1000));
            Assert.Contains("\"model\":\"gpt-4.1\"", request);
            Assert.True(Build("anthropic", "claude-haiku-4", null));
            Assert.Equal("anthropic", AIExtensionsContainerDesktop.Default.ChatClient.GetService<ChatClientMetadata>().ProviderName);
            Assert.False(Build("mistral", null, null));
            Assert.Contains("unbekannter Anbieter 'mistral'", File.ReadAllText(log));
        }
        finally
        {
            Build(null, null, null);
        }
    }

    [Fact]
    public void SupportRequestWritesAMsgWithTheZippedLogAndRemoteSupportStartsTheToolWhenPresent()
    {
        DevExpress.Persistent.Base.Tracing.Tracer.LogError("Supportfall");
        var window = f.App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] { f.App.CreateController<SupportController>() }, false, true);
        var support = window.GetController<SupportController>();
        // The window knows it is the main window only after its controllers were added (see PhoneAppFixture).
        support.Active["main window"] = false;
        support.Active.RemoveItem("main window");
        var actions = support.Actions;
        var before = Directory.GetFiles(Path.GetTempPath(), "*.msg");
        try { Assert.True(((SimpleAction)actions.Single(a => a.Caption == "Supportanfrage")).DoExecute()); }
        catch (DevExpress.ExpressApp.UserFriendlyException) { } // no program here opens the .msg (after it was written)
        var msgPath = Directory.GetFiles(Path.GetTempPath(), "*.msg").Except(before).Single();
        using (var msg = new MsgReader.Outlook.Storage.Message(msgPath))
        {
            Assert.StartsWith("Supportanfrage Elledex - ", msg.Subject);
            Assert.Equal("support@vendor.example", msg.Recipients.Single().Email);
            var zip = Assert.IsType<MsgReader.Outlook.Storage.Attachment>(msg.Attachments.Single());
            Assert.EndsWith(".zip", zip.FileName);
            // The zip's first entry (local header, name, then the deflated log).
            var data = zip.Data;
            int nameLength = BitConverter.ToUInt16(data, 26), offset = 30 + nameLength + BitConverter.ToUInt16(data, 28);
            Assert.StartsWith("Elledex-", System.Text.Encoding.UTF8.GetString(data, 30, nameLength));
            using var log = new StreamReader(new System.IO.Compression.DeflateStream(new MemoryStream(data, offset, data.Length - offset), System.IO.Compression.CompressionMode.Decompress));
            Assert.Contains("Supportfall", log.ReadToEnd());
        }
        File.Delete(msgPath);

        // "Fernwartung starten": the tool beside the program is copied to the temp folder and started from there.
        var tool = Path.Combine(Path.GetDirectoryName(typeof(SupportController).Assembly.Location), "pcvisit.exe");
        var ran = Path.Combine(Path.GetTempPath(), "pcvisit.ran");
        File.Delete(ran);
        var start = (SimpleAction)actions.Single(a => a.Caption == "Fernwartung starten");
        start.DoExecute();
        Assert.False(File.Exists(ran));
        File.WriteAllText(tool, "#!/bin/sh\necho \"$0\" > \"$(dirname \"$0\")/pcvisit.ran\"\n");
        try
        {
            System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();
            start.DoExecute();
            WaitFor(() => File.Exists(ran) && File.ReadAllText(ran).Length > 0);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "pcvisit.exe"), File.ReadAllText(ran).Trim());
        }
        finally
        {
            File.Delete(tool);
            File.Delete(Path.Combine(Path.GetTempPath(), "pcvisit.exe"));
            File.Delete(ran);
            window.Close();
        }
    }
}
