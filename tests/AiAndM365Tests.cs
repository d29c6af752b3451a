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
    public OpenAiChatServer Ai { get; } = new OpenAiChatServer(_ => "{\"FirstName\":\"Erika\",\"LastName\":\"Muster\"}");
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
        var window = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<DevExpress.ExpressApp.AIIntegration.Win.SmartPasteController>(), f.App.CreateController<ContactSmartPasteController>() }, false, false);
        var view = f.App.CreateDetailView(contactOs, contact);
        window.SetView(view);
        try
        {
            // The user copies a signature and takes "Smart Paste": the view's fields and the text go to the model, its
            // answer fills the names; the product adds the academic title and the phone numbers.
            System.Windows.Forms.Clipboard.SetText("Dr. Erika Muster\nTel. 0711 123456\nFax: 0711 123457\nMobil: 0171 2345678");
            var paste = window.GetController<DevExpress.ExpressApp.AIIntegration.Win.SmartPasteController>().SmartPasteAction;
            Assert.Equal("Smart Paste", paste.Caption);
            Assert.True(paste.Active);
            paste.DoExecute();
            ElledexStart.WaitFor(() => contact.PhoneNumbers.Count == 3, pump: ui.Run);
            Assert.True(f.Ai.Requests.TryTake(out var request, 1000));
            Assert.Contains("\"model\":\"gpt-4.1\"", request);
            Assert.Contains("FIELD LastName: ", request);
            Assert.Contains("USER_DATA: Dr. Erika Muster", request);
            Assert.Equal(("Erika", "Muster", "Dr."), (contact.FirstName, contact.LastName, contact.TitleAcademic));
            Assert.Equal(new[] { "Business:+49 (711) 12 34 56", "FaxBusiness:+49 (711) 12 34 57", "Mobile:+49 (171) 23 45 67 8" }.OrderBy(x => x),
                contact.PhoneNumbers.Select(p => p.PhoneType + ":" + p.Number).OrderBy(x => x));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
            window.Close();
        }
    }

    [Fact]
    public void TheFilterEditorOfAListViewLimitsTheColumnsSentToTheModelToTheVisibleOnes()
    {
        var window = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<ListViewAiFilterContextController>() }, false, false);
        var list = f.App.CreateListView(f.App.CreateObjectSpace(typeof(Contact)), typeof(Contact), true);
        window.SetView(list);
        list.CreateControls();
        var grid = ((GridListEditor)list.Editor).GridView;
        grid.FilterEditorCreated += (_, e) => e.ShowFilterEditor = false;
        grid.ShowFilterEditor(null);
        // The list's grid has the model's columns: the visible ones (field name and caption) are offered, the hidden ones not.
        var visible = list.Model.Columns.Where(c => c.Index >= 0).ToList();
        Assert.Contains(list.Model.Columns, c => c.Index < 0);
        Assert.True(AiFilterContext.VisibleColumns.SetEquals(visible.Select(c => c.PropertyName).Concat(visible.Select(c => c.Caption ?? c.PropertyName))));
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
        var (a, b, c) = (visible[0].PropertyName, visible[1].PropertyName, visible[2].PropertyName);
        var h = list.Model.Columns.First(x => x.Index < 0).PropertyName;
        var sent = Filter($"[{a}] a -> Children: [Sub] s", $"[{b}] b", $"[{h}] h", $"[{c}] c");
        Assert.Contains($"available: [{a}] a ||| [{b}] b ||| [{c}] c; The following constants", sent);
        Assert.DoesNotContain($"[{h}]", sent);
        Assert.DoesNotContain("Children", sent);
        // Fewer than three visible columns: the list belongs to another grid and goes out as it was.
        sent = Filter($"[{a}] a", "[Other] o", "[Notes] h");
        Assert.Contains($"available: [{a}] a ||| [Other] o ||| [Notes] h; The following constants", sent);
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
            ElledexStart.WaitFor(() => File.Exists(ran) && File.ReadAllText(ran).Length > 0);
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

    /// <summary>Entra ID sign-in configured as an administrator enters it (password sign-in stays on).</summary>
    static IDisposable EntraId()
    {
        var cfg = GlobalConfig.Instance;
        cfg.EntraIDClientId = "11111111-2222-3333-4444-555555555555";
        cfg.EntraIDTenantId = "66666666-7777-8888-9999-000000000000";
        cfg.EntraIDInstance = "https://login.microsoftonline.com/";
        cfg.UseEntraIDAuthentication = true;
        return new Undo(() => cfg.UseEntraIDAuthentication = false);
    }

    sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

    [Fact]
    public void EntraIdLogonLinksTheDirectoryAccountToTheUserOfThatName()
    {
        using (var os = f.App.CreateObjectSpace(typeof(ApplicationUser)))
        {
            os.CreateObject<ApplicationUser>().UserName = "erika@firma.example";
            os.CommitChanges();
        }
        using (EntraId())
        using (var app = Elledex.Win.ApplicationBuilder.BuildApplication(AiAndM365App.Cs))
        {
            var mixed = (DevExpress.ExpressApp.Security.AuthenticationMixed)((DevExpress.ExpressApp.Security.SecurityStrategy)app.Security).Authentication;
            Assert.Equal(new[] { "Password", "EntraID" }, mixed.Providers.Select(p => p.Name));
        }
        // After the token the signed-in account is the thread's principal (as the host sets it); the product's provider
        // links it to the user of that name.
        var provider = new Elledex.Module.CustomAuthenticationProvider(new DevExpress.ExpressApp.Security.UserManager());
        var previous = Thread.CurrentPrincipal;
        try
        {
            Thread.CurrentPrincipal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("erika@firma.example", "EntraID"), new string[0]);
            using (var os = f.App.CreateObjectSpace(typeof(ApplicationUser)))
            {
                var user = (ApplicationUser)((DevExpress.ExpressApp.Security.UserResultBase)provider.Authenticate(os)).User;
                Assert.Equal("erika@firma.example", user.UserName);
                Assert.False(user.ComparePassword(""));
            }
            using (var os = f.App.CreateObjectSpace(typeof(ApplicationUser)))
                Assert.NotNull(provider.Authenticate(os));
            Thread.CurrentPrincipal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("max@firma.example", "EntraID"), new string[0]);
            using (var os = f.App.CreateObjectSpace(typeof(ApplicationUser)))
                Assert.Null(provider.Authenticate(os));
        }
        finally
        {
            Thread.CurrentPrincipal = previous;
        }
    }

    [Fact]
    public void CalendarSyncWithEntraIdGoesToGraphThroughTheSignInAndMapsEventsToAppointments()
    {
        var log = DevExpress.Persistent.Base.Tracing.LogName + ".log";
        int Failures() => File.Exists(log) ? File.ReadAllText(log).Split(new[] { "Fehler bei der Synchronisation:" }, StringSplitOptions.None).Length - 1 : 0;
        int before = Failures();
        using var entra = EntraId();
        // The main window starts the sync; Graph goes first as Entra ID is configured.
        var window = f.App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] {
            f.App.CreateController<Elledex.Module.Win.Controllers.Sync.SyncAppointmentMasterController>(),
            f.App.CreateController<Elledex.Module.Win.Controllers.Sync.Appointment365SyncWorkerController>() }, false, true);
        try
        {
            foreach (var c in window.Controllers.Cast<Controller>().ToList()) { c.Active["main window"] = false; c.Active.RemoveItem("main window"); }
            var worker = window.GetController<Elledex.Module.Win.Controllers.Sync.Appointment365SyncWorkerController>();
            var running = (SimpleAction)worker.Actions.Single();
            // Graph asks MSAL for the token: no cached account, so the interactive sign-in starts, which cannot reach the
            // directory here. The failure is logged and the worker is free for the next run.
            ElledexStart.WaitFor(() => Failures() == before + 1 && running.Enabled);
            Assert.Contains("at Elledex.Mivovia.MsalProvider.AcquireInteractiveInternalAsync", File.ReadAllText(log));
            var syncAction = (SimpleAction)window.GetController<Elledex.Module.Win.Controllers.Sync.SyncAppointmentMasterController>().Actions.Single(a => a.Caption == "Kalender synchronisieren");
            syncAction.DoExecute();
            ElledexStart.WaitFor(() => Failures() == before + 2 && running.Enabled);

            // An event of the calendar view as the scheduler sync hands it to the merge handler.
            var merge = typeof(Elledex.Module.Win.Controllers.Sync.Appointment365SyncWorkerController).GetMethod("Sync_MergeSingleItem", BindingFlags.Instance | BindingFlags.NonPublic);
            var ev = new Microsoft.Graph.Models.Event
            {
                Id = "AAMkAD1", ICalUId = "040000008200E0", Subject = "Arzttermin", Sensitivity = Microsoft.Graph.Models.Sensitivity.Private,
                ShowAs = Microsoft.Graph.Models.FreeBusyStatus.Oof, Calendar = new Microsoft.Graph.Models.Calendar { Id = "cal-1" },
                Start = new Microsoft.Graph.Models.DateTimeTimeZone { DateTime = "2026-12-14T08:00:00.0000000", TimeZone = "UTC" },
                End = new Microsoft.Graph.Models.DateTimeTimeZone { DateTime = "2026-12-14T09:30:00.0000000", TimeZone = "UTC" },
                LastModifiedDateTime = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero),
            };
            DevExpress.XtraScheduler.Microsoft365Calendar.Outlook365CalendarMergeEventArgs Merge(Microsoft.Graph.Models.Event e)
            {
                var args = new DevExpress.XtraScheduler.Microsoft365Calendar.Outlook365CalendarMergeEventArgs(e, null);
                merge.Invoke(worker, new object[] { null, args });
                return args;
            }
            var merged = Merge(ev);
            Assert.Equal(DevExpress.XtraScheduler.Microsoft365Calendar.MergeActionType.Add, merged.ActionType);
            var appointment = merged.TargetSchedulerAppointment;
            Assert.Equal(("Privat", 3, "cal-1", "AAMkAD1"), (appointment.Subject, appointment.StatusKey, (string)appointment.CustomFields["outlook365_calendar_id"], (string)appointment.CustomFields["outlook365_event_id"]));
            Merge(ev);
            using (var os = f.App.CreateObjectSpace(typeof(Appointment365)))
            {
                var row = os.GetObjects<Appointment365>().Single(a => a.ForeignID == "AAMkAD1");
                Assert.Equal(("Privat", 3, "Admin", "040000008200E0"), (row.Subject, row.Status, row.User?.UserName, row.ForeignUniquePublicID));
                Assert.Equal(new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc).ToLocalTime(), row.StartOn);
                Assert.Equal(TimeSpan.FromMinutes(90), row.EndOn - row.StartOn);
            }
            // Without an iCal id the event is left out.
            ev.ICalUId = null;
            Assert.Equal(DevExpress.XtraScheduler.Microsoft365Calendar.MergeActionType.None, Merge(ev).ActionType);
        }
        finally
        {
            window.Close();
        }
    }

    [Fact]
    public void AdImportAsksForTheDirectoryAndReportsOneThatDoesNotAnswer()
    {
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelnenix Software", "Elledex.Win", "ADImportcache", "ad_credentials.bin");
        File.Delete(cache);
        var window = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<ADImportController>() }, false, false);
        window.SetView(f.App.CreateListView(f.App.CreateObjectSpace(typeof(ApplicationUser)), typeof(ApplicationUser), true));
        var import = (SingleChoiceAction)window.GetController<ADImportController>().Actions.Single(a => a.Caption == "AD-Import");
        View shown = null;
        var messages = new List<string>();
        EventHandler<ShowViewEventArgs> viewShown = (_, e) => shown = e.ShowViewParameters.CreatedView;
        EventHandler<ShowMessageEventArgs> message = (_, e) => { messages.Add(e.MessageOptions.Message); e.Handled = true; };
        f.App.ShowViewStrategy.ViewShown += viewShown;
        f.App.ShowViewStrategy.CustomShowMessage += message;
        try
        {
            // No stored credentials: the dialog asks for them (the Windows user's own sign-in is preset).
            Assert.True(import.DoExecute(import.Items.Single(i => (string)i.Data == "Import")));
            var cred = Assert.IsType<ADCredentialObject>(((DetailView)shown).CurrentObject);
            Assert.True(cred.UseCurrentWindowsUser);
            var dialog = f.App.ShowViewStrategy.Windows.Single(w => w.View == shown).GetController<DialogController>();
            dialog.AcceptAction.DoExecute();
            Assert.Equal("AD-Zugangsdaten oder Root-Gruppe fehlen.\n\nBitte füllen Sie alle erforderlichen Felder aus.", messages.Last());
            // A directory host without LDAP: every sign-in variant fails, the dialog says so and stays open; nothing is cached.
            cred.UseCurrentWindowsUser = false;
            (cred.Domain, cred.Username, cred.Password, cred.GroupName) = ("127.0.0.1", "import", "geheim", "Elledex-Benutzer");
            dialog.AcceptAction.DoExecute();
            Assert.StartsWith("AD-Verbindung fehlgeschlagen:\n\nAD-Verbindung zu '127.0.0.1' fehlgeschlagen. Alle Anmeldeversuche schlugen fehl.", messages.Last());
            Assert.False(File.Exists(cache));
        }
        finally
        {
            f.App.ShowViewStrategy.ViewShown -= viewShown;
            f.App.ShowViewStrategy.CustomShowMessage -= message;
            window.Close();
        }
    }

    [Fact]
    public void AdImportAppliesTheScannedUsersAndRolesAndWritesTheLog()
    {
        using (var os = f.App.CreateObjectSpace(typeof(ApplicationUser)))
        {
            os.CreateObject<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole>().Name = "Vertrieb";
            var technik = os.CreateObject<DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyRole>();
            technik.Name = "Technik";
            var old = os.CreateObject<ApplicationUser>();
            (old.UserName, old.ForeignID, old.FirstName, old.IsActive) = ("hans", "S-1-5-21-2", "Hans", true);
            old.Roles.Add(technik);
            var gone = os.CreateObject<ApplicationUser>();
            (gone.UserName, gone.ForeignID, gone.IsActive) = ("ex", "S-1-5-21-3", true);
            os.CommitChanges();
        }
        // The preview rows as the directory scan fills them.
        var preview = f.App.CreateObjectSpace(typeof(ApplicationUser));
        ApplicationUser Row(string name, string sid, Action<ApplicationUser> set)
        {
            var u = preview.CreateObject<ApplicationUser>();
            (u.UserName, u.ForeignID) = (name, sid);
            set(u);
            return u;
        }
        var rows = new List<ApplicationUser> {
            Row("erika", "S-1-5-21-1", u => { u.IsNewADUser = true; u.FirstName = "Erika"; u.NewRoles = "Vertrieb, Unbekannt"; }),
            Row("hans", "S-1-5-21-2", u => { u.IsUpdatedADUser = true; u.FirstName = "Johannes"; u.NewRoles = "Vertrieb"; u.RemovedRoles = "Technik"; }),
            Row("ex", "S-1-5-21-3", u => u.IsDeletedFromAD = true),
        };
        var window = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<ADImportController>() }, false, false);
        window.SetView(f.App.CreateListView(f.App.CreateObjectSpace(typeof(ApplicationUser)), typeof(ApplicationUser), true));
        var controller = window.GetController<ADImportController>();
        object Call(string name, object arg) => typeof(ADImportController).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, new[] { arg });
        string summary = null;
        EventHandler<ShowMessageEventArgs> message = (_, e) => { summary = e.MessageOptions.Message; e.Handled = true; };
        f.App.ShowViewStrategy.CustomShowMessage += message;
        // The question whether to open the log comes as a message box: "Nein".
        using var user = ElledexStart.AnswerMessageBoxes(System.Windows.Forms.DialogResult.No);
        try
        {
            var dtos = Call("CreateUserChangeDtos", rows);
            preview.Dispose();
            Call("ApplyChangesToRealUsers", dtos);
        }
        finally
        {
            f.App.ShowViewStrategy.CustomShowMessage -= message;
            window.Close();
        }
        Assert.Contains("🆕 Neue Benutzer: 1\n✅ Aktualisiert: 1\n🗑️ Deaktiviert: 1\n❌ Fehler: 0\n📊 Verarbeitet: 3 von 3", summary);
        using (var os = f.App.CreateObjectSpace(typeof(ApplicationUser)))
        {
            string Roles(string name) => string.Join(",", os.FindObject<ApplicationUser>(DevExpress.Data.Filtering.CriteriaOperator.Parse("UserName = ?", name)).Roles.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal("Default,Vertrieb", Roles("erika"));
            Assert.Equal("Default,Vertrieb", Roles("hans"));
            Assert.False(os.FindObject<ApplicationUser>(DevExpress.Data.Filtering.CriteriaOperator.Parse("UserName = 'ex'")).IsActive);
        }
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(Elledex.Module.ElledexTracing.GetLoggingFolder(), "ADImport"), "ADImport_*.log").Single());
        Assert.Contains("┌─ 🆕 NEU: erika", log);
        Assert.Contains("│  Vorname: \"Hans\" → \"Johannes\"\n│  📋 Vorherige Rollen: Technik\n│  ➕ Rollen hinzugefügt: Vertrieb\n│  ➖ Rollen entfernt: Technik", log.Replace("\r\n", "\n"));
        Assert.Contains("┌─ 🗑️ DEAKTIVIERT: ex", log);
    }
}
