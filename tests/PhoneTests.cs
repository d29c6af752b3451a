using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers;
using Elledex.Phone.Module.Win;
using Elledex.Phone.Module.Win.Controllers;
using Elledex.Phone.Module.Win.Telephony;
using Elledex.Phone.Module.Win.Telephony.Providers.Asterisk;
using Elledex.Phone.Module.Win.Telephony.Providers.FritzBox;
using Elledex.Phone.Module.Win.Telephony.Providers.OpenScape;
using Elledex.Phone.Module.Win.Telephony.Providers.Starface;
using Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;
using Elledex.PhoneServers;
using Xunit;
using CallState = Elledex.Phone.Module.Win.Telephony.CallState;
using TapiCallEventArgs = Elledex.Phone.Module.Win.Telephony.TapiCallEventArgs;

namespace Elledex.Tests;

/// <summary>
/// The application as Program.Main builds it (in-memory store, updaters, logon as Admin) with its main window. The
/// Phone module loads only with a licence, so its window controllers are created here as the module would have them
/// created in the main window. Views opened by actions go to the product's strategy, which records them (no forms).
/// </summary>
public sealed class PhoneAppFixture : IDisposable
{
    public XafApplication App { get; }

    public PhoneAppFixture()
    {
        // What the licence branch of ApplicationBuilder does for ModulPhone: the tests start behind the check.
        App = ElledexStart.Start("ElledexPhoneTests", app => app.Modules.Add<Elledex.Phone.Module.Win.PhoneModule>());
        App.ShowViewStrategy = new WinModuleStrategy((DevExpress.ExpressApp.Win.WinApplication)App);
        // The window controllers post to the "UI thread" they were created on: here the thread pool, not xunit's
        // test scheduler (whose few threads the waiting tests occupy).
        ElledexStart.WithoutContext(() =>
        {
            var phoneControllers = new Controller[] { App.CreateController<PhoneProviderController>(), App.CreateController<InComingCallProtocolController>() };
            App.CreateWindow(TemplateContext.ApplicationWindow, phoneControllers, true, true);
        });
    }

    public void Dispose()
    {
        // Deactivated as when the main window closes: the toast manager lets go of its tray icon while X is still there.
        App.MainWindow.GetController<InComingCallProtocolController>().Active["closed"] = false;
        App.MainWindow.Close();
        App.Dispose();
    }
}

public class PhoneTests : IClassFixture<PhoneAppFixture>
{
    readonly XafApplication app;
    public PhoneTests(PhoneAppFixture fixture) => app = fixture.App;

    PhoneProviderController Controller => app.MainWindow.GetController<PhoneProviderController>();

    /// <summary>Replaces the telephony configuration with one provider entry and the current user's entry for it.</summary>
    (PhoneProviderConfig, PhoneProviderUserConfig) Configure(PhoneProviderType type, Action<PhoneProviderConfig, PhoneProviderUserConfig> set)
    {
        using var os = app.CreateObjectSpace(typeof(PhoneProviderConfig));
        os.Delete(os.GetObjects<PhoneProviderUserConfig>().ToList());
        os.Delete(os.GetObjects<PhoneProviderConfig>().ToList());
        os.CommitChanges();
        var cfg = os.CreateObject<PhoneProviderConfig>();
        cfg.ProviderType = type;
        var userCfg = os.CreateObject<PhoneProviderUserConfig>();
        userCfg.ProviderType = type;
        userCfg.User = os.GetObjectByKey<ApplicationUser>(SecuritySystem.CurrentUserId);
        set(cfg, userCfg);
        os.CommitChanges();
        return (cfg, userCfg);
    }

    static void AsteriskSettings(PhoneProviderConfig cfg, PhoneProviderUserConfig userCfg, AsteriskAmiServer server)
    {
        cfg.Url = "127.0.0.1";
        cfg.Port = server.Port;
        cfg.UserName = "elledex";
        cfg.Password = "geheim";
        userCfg.Extension = "100";
    }

    [Fact]
    public void OwnCredentialsOpenWithoutNewOrDeleteAndTheirTestLogsInOrIsRefused()
    {
        using var server = new AsteriskAmiServer("elledex", "geheim");
        var (_, userCfgSaved) = Configure(PhoneProviderType.Asterisk, (c, u) => AsteriskSettings(c, u, server));

        // "Meine Telefonie-Zugangsdaten" from the phone call list: the own entries, without New and Delete.
        var callsWindow = app.CreateWindow(TemplateContext.View, null, true, false);
        callsWindow.SetView(app.CreateListView(app.CreateObjectSpace(typeof(PhoneCall)), typeof(PhoneCall), true));
        var open = (SimpleAction)callsWindow.GetController<PhoneProviderUserConfigPhoneCallListViewController>().Actions.Single(a => a.Caption == "Meine Telefonie-Zugangsdaten");
        View opened = null;
        app.ShowViewStrategy.ViewShown += (_, e) => opened = e.ShowViewParameters.CreatedView;
        open.DoExecute();
        var list = Assert.IsAssignableFrom<ListView>(opened);
        Assert.Equal(typeof(PhoneProviderUserConfig), list.ObjectTypeInfo.Type);
        var listWindow = app.ShowViewStrategy.Windows.Single(w => w.View == list);
        Assert.False(listWindow.GetController<NewObjectViewController>().NewObjectAction.Active.ResultValue);
        Assert.False(listWindow.GetController<DeleteObjectsViewController>().DeleteAction.Active.ResultValue);

        // "Teste Telefonie-Zugangsdaten" on the entry logs in at the AMI server.
        var os = app.CreateObjectSpace(typeof(PhoneProviderUserConfig));
        var detailWindow = app.CreateWindow(TemplateContext.View, null, true, false);
        detailWindow.SetView(app.CreateDetailView(os, os.GetObject(userCfgSaved)));
        var test = (SimpleAction)detailWindow.GetController<PhoneProviderUserConfigController>().Actions.Single(a => a.Caption == "Teste Telefonie-Zugangsdaten");
        string message = null;
        app.ShowViewStrategy.CustomShowMessage += (_, e) => { message = e.MessageOptions.Message; e.Handled = true; };
        test.DoExecute();
        Assert.Equal("Verbindung erfolgreich hergestellt.", message);

        // A wrong AMI secret in the global entry: the server refuses the login and the test says so.
        using (var cfgOs = app.CreateObjectSpace(typeof(PhoneProviderConfig)))
        {
            cfgOs.GetObjects<PhoneProviderConfig>().Single().Password = "falsch";
            cfgOs.CommitChanges();
        }
        message = null;
        var refused = Assert.Throws<UserFriendlyException>(() => test.DoExecute());
        Assert.Contains("Anmeldung abgelehnt: Authentication failed", refused.Message);
        Assert.Null(message);
    }

    [Fact]
    public void IncomingFritzBoxCallIsRecordedAndToastedAndTheWatchdogEndsItAfterAnOutage()
    {
        using var box = new FritzBoxServer("tr064", "pw", "Elledex-Telefon");
        Configure(PhoneProviderType.FritzBox, (cfg, userCfg) =>
        {
            cfg.Url = "http://127.0.0.1:" + box.Tr064Port;
            cfg.Port = box.CallMonitorPort;
            cfg.LocalNumbers = "030 123456";
            cfg.UserName = "tr064";
            cfg.Password = "pw";
            cfg.EndCallsOnOutage = true;
            cfg.OutageSeconds = 5;
            userCfg.Extension = "4";
            userCfg.PhoneId = "Elledex-Telefon";
        });
        using (var os = app.CreateObjectSpace(typeof(PhoneProviderConfig)))
        {
            // An inactive 3CX entry would come first in the registry's order, but is not active.
            var inactive = os.CreateObject<PhoneProviderConfig>();
            inactive.ProviderType = PhoneProviderType._3CX;
            inactive.IsActive = false;
            inactive.Url = "https://127.0.0.1:1";
            inactive.ClientId = "x";
            inactive.ClientSecret = "y";
            os.CommitChanges();
        }
        var toasts = new BlockingCollection<object>();
        EventHandler onToast = (s, _) => toasts.Add(s);
        InComingCallProtocolController.IncomingPhoneCallCreated += onToast;
        try
        {
            Controller.Reinitialize();
            ElledexStart.WaitFor(() => box.MonitorClients == 1);

            box.Ring(7, "0401112222", "030123456");
            if (!toasts.TryTake(out var toastController, 10000))
            {
                using var dos = app.CreateObjectSpace(typeof(PhoneCall));
                Assert.Fail("no toast; calls: " + string.Join(",", dos.GetObjects<PhoneCall>().Select(p => p.Number)));
            }
            Assert.Same(app.MainWindow.GetController<InComingCallProtocolController>(), toastController);
            PhoneCall Call(IObjectSpace os) => os.GetObjects<PhoneCall>().Single(p => p.Number.EndsWith("401112222"));
            using (var os = app.CreateObjectSpace(typeof(PhoneCall)))
                Assert.Equal(EntryDirection.Incoming, Call(os).Direction);

            box.Connect(7, "4", "0401112222");
            Assert.True(toasts.TryTake(out _, 10000), "no toast for the connected call");
            using (var os = app.CreateObjectSpace(typeof(PhoneCall)))
                Assert.Equal(TimeSpan.FromMinutes(1), Call(os).Duration);

            // The box goes away without a DISCONNECT: after the outage wait the open call ends with its measured duration.
            box.StopCallMonitor();
            ElledexStart.WaitFor(() =>
            {
                using var os = app.CreateObjectSpace(typeof(PhoneCall));
                return Call(os).Duration < TimeSpan.FromSeconds(30);
            }, 20);
        }
        finally
        {
            InComingCallProtocolController.IncomingPhoneCallCreated -= onToast;
        }
    }

    [Fact]
    public void DialAsyncOriginatesAtAsteriskAndReturnsFalseWhereTheCallerFallsBack()
    {
        using var server = new AsteriskAmiServer("elledex", "geheim");
        Configure(PhoneProviderType.Asterisk, (c, u) => AsteriskSettings(c, u, server));
        Controller.Reinitialize();
        ElledexStart.WaitFor(() => server.EventSessions == 1);
        var dial = new PhoneDialService();

        Assert.True(dial.DialAsync("+49 30 1234-567").GetAwaiter().GetResult());
        Assert.True(server.Originates.TryTake(out var originate, 5000));
        Assert.Equal("PJSIP/100", originate["Channel"]);
        Assert.Equal("+49301234567", originate["Exten"]);
        Assert.Equal("from-internal", originate["Context"]);

        // Not a dialable number: nothing goes to the PBX and the caller dials itself.
        Assert.False(dial.DialAsync("Zentrale").GetAwaiter().GetResult());

        // The user chose dialling through the protocol handler.
        using (var os = app.CreateObjectSpace(typeof(PhoneProviderUserConfig)))
        {
            os.GetObjects<PhoneProviderUserConfig>().Single().DialViaProtocol = true;
            os.CommitChanges();
        }
        int logins = server.Logins;
        Controller.Reinitialize();
        ElledexStart.WaitFor(() => server.Logins > logins);
        Assert.False(dial.DialAsync("0301234567").GetAwaiter().GetResult());
        Assert.Empty(server.Originates);
    }

    /// <summary>Unsaved provider entries (the provider reads them as given).</summary>
    (PhoneProviderConfig, PhoneProviderUserConfig) Entries(PhoneProviderType type, Action<PhoneProviderConfig, PhoneProviderUserConfig> set)
    {
        var os = app.CreateObjectSpace(typeof(PhoneProviderConfig));
        var cfg = os.CreateObject<PhoneProviderConfig>();
        cfg.ProviderType = type;
        var userCfg = os.CreateObject<PhoneProviderUserConfig>();
        userCfg.ProviderType = type;
        set(cfg, userCfg);
        return (cfg, userCfg);
    }

    [Fact]
    public void FritzBoxMonitorReportsOnlyCallsOfTheOwnNumbersAndExtension()
    {
        using var box = new FritzBoxServer("tr064", "pw", "Elledex-Telefon");
        var (cfg, userCfg) = Entries(PhoneProviderType.FritzBox, (c, u) =>
        {
            c.Url = "127.0.0.1";
            c.Port = box.CallMonitorPort;
            c.LocalNumbers = "030123456; 030 654321";
            c.DialViaProtocol = true;
            u.Extension = "4";
        });
        var integration = new FritzBoxPhoneProvider().Create(cfg, userCfg);
        Assert.Equal(0, (int)(integration.Capabilities & TelephonyCapabilities.CallControl));
        var events = new BlockingCollection<TapiCallEventArgs>();
        integration.CallStateChanged += (_, e) => events.Add(e);
        integration.StartAsync().GetAwaiter().GetResult();
        ElledexStart.WaitFor(() => box.MonitorClients == 1);
        TapiCallEventArgs Next() { Assert.True(events.TryTake(out var e, 5000), "no call event"); return e; }

        box.Ring(1, "0401111", "0309999");                 // not an own number
        box.Call(2, "5", "030123456", "0402222");          // another extension dials out
        box.Call(3, "4", "030654321", "0403333");          // the own extension dials out
        var dialing = Next();
        Assert.Equal((CallState.Dialing, CallDirection.Outgoing, "030654321", "0403333"), (dialing.State, dialing.Direction, dialing.CallerId, dialing.CalledId));
        box.Disconnect(3, 0);
        Assert.Equal(CallState.Ended, Next().State);

        // An incoming call picked up at another extension: on hold for us, and its end is no longer reported.
        box.Ring(4, "0404444", "030123456");
        var ringing = Next();
        Assert.Equal((CallState.Ringing, CallDirection.Incoming, "0404444"), (ringing.State, ringing.Direction, ringing.CallerId));
        box.Connect(4, "5", "0404444");
        Assert.Equal(CallState.OnHold, Next().State);
        box.Disconnect(4, 12);
        box.Ring(5, "0405555", "030123456");
        Assert.Equal("0405555", Next().CallerId);
        Assert.Empty(events);
        integration.DisposeAsync().AsTask().Wait();
    }

    [Fact]
    public void AsteriskReportsOnlyTheOwnExtensionsCallFromRingToHangUp()
    {
        using var server = new AsteriskAmiServer("elledex", "geheim");
        var (cfg, userCfg) = Entries(PhoneProviderType.Asterisk, (c, u) => AsteriskSettings(c, u, server));
        var integration = new AsteriskPhoneProvider().Create(cfg, userCfg);
        var events = new BlockingCollection<TapiCallEventArgs>();
        integration.CallStateChanged += (_, e) => events.Add(e);
        integration.StartAsync().GetAwaiter().GetResult();
        ElledexStart.WaitFor(() => server.EventSessions == 1);
        TapiCallEventArgs Next() { Assert.True(events.TryTake(out var e, 5000), "no call event"); return e; }

        server.Ring("PJSIP/200", "0301111");     // another extension's phone rings: not ours
        var call = server.Ring("PJSIP/100", "0402222");
        var ringing = Next();
        Assert.Equal((CallState.Ringing, CallDirection.Incoming, "0402222", "100", call), (ringing.State, ringing.Direction, ringing.CallerId, ringing.CalledId, ringing.CallId));
        server.Answer(call);
        Assert.Equal(CallState.Connected, Next().State);

        // Hanging up from Elledex goes to the PBX, whose Hangup event ends the call.
        integration.HangUpAsync(call).GetAwaiter().GetResult();
        var ended = Next();
        Assert.Equal((CallState.Ended, call), (ended.State, ended.CallId));
        Assert.Empty(events);
        integration.DisposeAsync().AsTask().Wait();
    }

    /// <summary>
    /// The configured provider connects through the controller; the stand-in's incoming call becomes a PhoneCall record,
    /// is picked up (default duration) and hung up (measured duration); a dial through PhoneDialService reaches the server.
    /// </summary>
    void CallFromRingToHangUpAndDial(PhoneProviderType type, Action<PhoneProviderConfig, PhoneProviderUserConfig> set, string caller, Action ring, Action answer, Action hangUp, Func<string> dialed)
    {
        Configure(type, set);
        Controller.Reinitialize();
        bool Call(Func<PhoneCall, bool> condition)
        {
            using var os = app.CreateObjectSpace(typeof(PhoneCall));
            return os.GetObjects<PhoneCall>().Any(p => p.Number != null && p.Number.EndsWith(caller.Substring(1)) && p.Direction == EntryDirection.Incoming && condition(p));
        }
        ring();
        ElledexStart.WaitFor(() => Call(_ => true), 20);
        answer();
        ElledexStart.WaitFor(() => Call(p => p.Duration == TimeSpan.FromMinutes(1)));
        hangUp();
        ElledexStart.WaitFor(() => Call(p => p.Duration < TimeSpan.FromSeconds(30)));
        Assert.True(new PhoneDialService().DialAsync("030 7654321").GetAwaiter().GetResult());
        Assert.Equal("0307654321", dialed());
    }

    [Fact]
    public void FritzBoxDialsOverTr064WithDigestLoginOnlyOnTheConfiguredPhone()
    {
        using var box = new FritzBoxServer("tr064", "pw", "Elledex-Telefon");
        Configure(PhoneProviderType.FritzBox, (c, u) =>
        {
            c.Url = "http://127.0.0.1:" + box.Tr064Port;
            c.Port = box.CallMonitorPort;
            c.LocalNumbers = "030123456";
            c.UserName = "tr064";
            c.Password = "pw";
            u.Extension = "4";
            u.PhoneId = "Elledex-Telefon";
        });
        Controller.Reinitialize();
        ElledexStart.WaitFor(() => box.MonitorClients == 1);
        var dial = new PhoneDialService();
        Assert.True(dial.DialAsync("030 7654321").GetAwaiter().GetResult());
        Assert.True(box.Dialed.TryTake(out var number, 5000));
        Assert.Equal("0307654321", number);

        // The box's dial helper was switched to another handset: nothing is dialed there, the caller dials itself.
        box.DialPhoneName = "Küche";
        Assert.False(dial.DialAsync("030 7654321").GetAwaiter().GetResult());
        Assert.Empty(box.Dialed);
    }

    [Fact]
    public void MissingCredentialsOpenTheirDialogWhichAFailedTestKeepsOpenAndClosingReleases()
    {
        using var trust = MiniHttpServer.TrustCertificate();
        using var server = new StarfaceServer("anna", "geheim");
        var strategy = (WinModuleStrategy)app.ShowViewStrategy;
        Window Dialog() => strategy.Shown.LastOrDefault(w => w.View is DetailView { CurrentObject: PhoneProviderUserConfig } && w.GetController<DialogController>() != null);
        var messages = new ConcurrentQueue<string>();
        EventHandler<ShowMessageEventArgs> onMessage = (_, e) => { messages.Enqueue(e.MessageOptions.Message); e.Handled = true; };
        app.ShowViewStrategy.CustomShowMessage += onMessage;
        DevExpress.XtraEditors.XtraMessageBox.Answer = (_, _) => System.Windows.Forms.DialogResult.OK;
        try
        {
            // The user's STARFACE entry has no login yet: the program asks for it in a dialog.
            Configure(PhoneProviderType.Starface, (c, u) => { c.Url = "https://localhost:" + server.Port + "/"; u.Extension = "100"; });
            Controller.Reinitialize();
            ElledexStart.WaitFor(() => Dialog() != null, 30);
            var dialog = Dialog();
            var entry = (PhoneProviderUserConfig)dialog.View.CurrentObject;
            (entry.UserName, entry.Password) = ("anna", "falsch");
            // OK saves the entry; its connection test is refused, so the dialog stays open for a correction.
            ElledexStart.WithoutContext(() => dialog.GetController<DialogController>().AcceptAction.DoExecute());
            Assert.Contains(messages, m => m.Contains("STARFACE-UCI-Anmeldung abgelehnt."));
            Assert.NotNull(dialog.View);
            // Closed without a correction: a later provider that lacks the user's login gets its dialog too.
            ElledexStart.WithoutContext(() => dialog.View.Close());
            Configure(PhoneProviderType.SiemensHiPath, (c, u) => { c.Url = "https://localhost:1"; u.Extension = "100"; });
            Controller.Reinitialize();
            ElledexStart.WaitFor(() => Dialog() is { } next && next != dialog, 30);
        }
        finally
        {
            DevExpress.XtraEditors.XtraMessageBox.Answer = null;
            app.ShowViewStrategy.CustomShowMessage -= onMessage;
        }
    }

    [Fact]
    public void StarfaceCallIsPolledAndDialPlacesACall()
    {
        using var trust = MiniHttpServer.TrustCertificate();
        using var server = new StarfaceServer("anna", "geheim");
        string call = null;
        CallFromRingToHangUpAndDial(PhoneProviderType.Starface, (c, u) =>
        {
            c.Url = "https://localhost:" + server.Port + "/";
            u.UserName = "anna";
            u.Password = "geheim";
            u.Extension = "100";
            u.PhoneId = "SIP/anna";
        }, "0402200", () => call = server.Ring("0402200", "100"), () => server.Answer(call), () => server.HangUp(call),
            () => server.Placed.TryTake(out var p, 10000) && p.PhoneId == "SIP/anna" ? p.Number : null);
    }

    [Fact]
    public void OpenScapeEventsAreRecordedAndDialMakesACall()
    {
        using var server = new OpenScapeServer("anna", "geheim");
        CallFromRingToHangUpAndDial(PhoneProviderType.SiemensHiPath, (c, u) =>
        {
            c.Url = "https://127.0.0.1:" + server.Port;
            u.UserName = "anna";
            u.Password = "geheim";
            u.Extension = "100";
        }, "0402300", () => server.Ring("0402300", "100"), () => server.Answer("0402300", "100"), server.HangUp,
            () => server.Calls.TryTake(out var m, 10000) && m.Device == "100" ? m.Number : null);
        Assert.True(server.Monitored.ContainsKey("100"));
    }

    [Fact]
    public void ThreeCxParticipantsAreRecordedAndDialMakesACall()
    {
        using var trust = MiniHttpServer.TrustCertificate();
        using var server = new ThreeCxServer("elledex", "secret", "100");
        int participant = 0;
        CallFromRingToHangUpAndDial(PhoneProviderType._3CX, (c, u) =>
        {
            c.Url = "https://localhost:" + server.Port;
            c.ClientId = "elledex";
            c.ClientSecret = "secret";
            c.DialViaProtocol = false;  // a new 3CX entry dials through the protocol handler
            u.Extension = "100";
        }, "0402400", () => participant = server.Ring("0402400"), () => server.Answer(participant), () => server.HangUp(participant),
            () => server.MakeCalls.TryTake(out var m, 10000) ? m.Destination.Replace(" ", "") : null);  // 3CX gets the number as typed

        // A PBX that takes the connection but does not answer within the request timeout is reported as a timeout.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var integration = ThreeCxIntegrationFactory.Create(new ThreeCxConnectionOptions
            {
                ConnectionId = "3cx", BaseUrl = "https://localhost:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port, ClientId = "elledex", ClientSecret = "secret",
                Extension = "100", EnableLiveEvents = true, EnableCallControl = false, EnableArchive = false, RequestTimeout = TimeSpan.FromSeconds(1),
            });
            var timedOut = Assert.ThrowsAsync<TelephonyApiException>(() => integration.PollOnceAsync()).GetAwaiter().GetResult();
            Assert.Equal(TelephonyApiError.Timeout, timedOut.Kind);
            integration.DisposeAsync().AsTask().Wait();
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public void AgfeoCommandLinesAreRecordedAndDialWithoutTkSuiteFallsBack()
    {
        // AGFEO's dashboard starts "Elledex.Win.exe incomingCall:<number> state=... uid=...", which hands the command
        // line to the running program through the watched folder.
        void CommandLine(string text) => File.WriteAllText(Path.Combine(InComingCallProtocolController.GetIOpenFolderPath(), Path.GetRandomFileName()), text);
        Configure(PhoneProviderType.Agfeo, (c, u) => { });
        Controller.Reinitialize();
        ElledexStart.WaitFor(() => InComingCallProtocolController.GetIOpenFolderPath() != null);
        Thread.Sleep(500);
        CommandLine("Elledex.Win.exe;incomingCall:0402500 state=called uid=a1");
        PhoneCall Call(IObjectSpace os) => os.GetObjects<PhoneCall>().SingleOrDefault(p => p.Number != null && p.Number.EndsWith("402500"));
        ElledexStart.WaitFor(() => { using var os = app.CreateObjectSpace(typeof(PhoneCall)); return Call(os)?.Direction == EntryDirection.Incoming; });
        // Picked up and hung up: the provider's events end the call with its measured duration.
        CommandLine("Elledex.Win.exe;incomingCall:0402500 state=connect uid=a1");
        ElledexStart.WaitFor(() => { using var os = app.CreateObjectSpace(typeof(PhoneCall)); return Call(os).Duration == TimeSpan.FromMinutes(1); });
        CommandLine("Elledex.Win.exe;incomingCall:0402500 state=finished uid=a1");
        ElledexStart.WaitFor(() => { using var os = app.CreateObjectSpace(typeof(PhoneCall)); return Call(os).Duration < TimeSpan.FromSeconds(30); });

        // Dialling starts a tksuite: URI; without TK-Suite's URL scheme the caller dials itself.
        Assert.False(new PhoneDialService().DialAsync("030 7654321").GetAwaiter().GetResult());
    }

    /// <summary>The TAPI interop types are embedded (TypeIdentifier): the test reaches them by name.</summary>
    static object Tapi(string name, string member = null)
    {
        var type = typeof(TapiManager).Assembly.GetType("Interop.TAPI3Lib." + name);
        return member == null ? type : Enum.Parse(type, member);
    }

    /// <summary>A TAPI call or event object, as the COM server hands it over: each getter answers from the map.</summary>
    sealed class TapiObject(Dictionary<string, object> values) : Castle.DynamicProxy.IInterceptor
    {
        public static object Of(string iface, Dictionary<string, object> values) =>
            new Castle.DynamicProxy.ProxyGenerator().CreateInterfaceProxyWithoutTarget((Type)Tapi(iface), new TapiObject(values));
        public void Intercept(Castle.DynamicProxy.IInvocation i)
        {
            var key = i.Method.Name == "get_CallInfoString" ? i.Arguments[0].ToString() : i.Method.Name.Substring(4);
            i.ReturnValue = values.TryGetValue(key, out var v) ? v : i.Method.ReturnType == typeof(string) ? throw new System.Runtime.InteropServices.COMException("no such field") : null;
        }
    }

    [Fact]
    public void TapiEventsMapToCallStatesWithTheCallersFallbackFields()
    {
        var tapi = new TapiManager();
        var events = new List<Elledex.Module.Win.Controllers.TapiCallEventArgs>();
        tapi.CallStateChanged += (_, e) => events.Add(e);
        void Event(string kind, object e) => typeof(TapiManager).GetMethod("Event").Invoke(tapi, new[] { Tapi("TAPI_EVENT", kind), e });
        // The line gives no caller number: the calling party id stands in for it and for the call id.
        var call = TapiObject.Of("ITCallInfo", new() { ["CallState"] = Tapi("CALL_STATE", "CS_OFFERING"), ["CIS_CALLINGPARTYID"] = "0402600", ["CIS_CALLEDIDNAME"] = "Zentrale" });
        Event("TE_CALLNOTIFICATION", TapiObject.Of("ITCallNotificationEvent", new() { ["Call"] = call }));
        foreach (var state in new[] { "CS_CONNECTED", "CS_HOLD", "CS_QUEUED", "CS_DISCONNECTED", "CS_IDLE" })
            Event("TE_CALLSTATE", TapiObject.Of("ITCallStateEvent", new() { ["Call"] = call, ["State"] = Tapi("CALL_STATE", state) }));
        Event("TE_CALLSTATE", "not a call event");  // swallowed

        // TapiManager raises the line states of Elledex.Module.Win.Controllers.CallState.
        Assert.Equal(new[] { "Offering", "Connected", "OnHold", "Unknown", "Disconnected", "Idle" }, events.Select(e => e.State.ToString()));
        Assert.All(events, e => Assert.Equal(("0402600", "Zentrale", "0402600", null), (e.CallerId, e.CalledId, e.CallId, e.LineName)));
    }

    [Fact]
    public void ConnectionTestsOfStarfaceOpenScapeAnd3CxLogInOrReportTheRefusal()
    {
        using var trust = MiniHttpServer.TrustCertificate();
        using var starface = new StarfaceServer("anna", "geheim");
        using var openScape = new OpenScapeServer("anna", "geheim");
        using var threeCx = new ThreeCxServer("elledex", "secret", "100");
        void Check(IPhoneProvider provider, PhoneProviderType type, string url, string expectedRefusal)
        {
            var (cfg, userCfg) = Entries(type, (c, u) =>
            {
                c.Url = url;
                c.ClientId = "elledex";
                c.ClientSecret = "secret";
                u.UserName = "anna";
                u.Password = "geheim";
                u.Extension = "100";
            });
            provider.TestAsync(cfg, userCfg).GetAwaiter().GetResult();
            userCfg.Password = cfg.ClientSecret = "falsch";
            var refused = Assert.Throws<UserFriendlyException>(() => provider.TestAsync(cfg, userCfg).GetAwaiter().GetResult());
            Assert.Contains(expectedRefusal, refused.Message);
        }
        Check(new StarfacePhoneProvider(), PhoneProviderType.Starface, "https://localhost:" + starface.Port + "/", "STARFACE-UCI-Anmeldung abgelehnt.");
        Check(new OpenScapePhoneProvider(), PhoneProviderType.SiemensHiPath, "https://127.0.0.1:" + openScape.Port, "Benutzername oder Passwort unbekannt");
        Check(new ThreeCxPhoneProvider(), PhoneProviderType._3CX, "https://localhost:" + threeCx.Port, "HTTP 401");
    }
}
