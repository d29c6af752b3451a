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
        AIExtensionsContainerDesktop.Default.ChatClient.GetResponseAsync(messages).GetAwaiter().GetResult().Text;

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
}
