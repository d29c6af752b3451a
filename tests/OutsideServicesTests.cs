/*
 * Tests the program's links to outside services through its own actions and dialogs. A shared
 * WinApplication uses the time-tracking show-view strategy, which records the modal windows it
 * makes, and collects shown messages instead of displaying them. Lexware requests go through an
 * HttpMessageHandler that answers from queued responses per request and logs what was sent, so
 * tests can check the posted invoices and how rate limits and refusals are handled. Helpers open
 * list views with chosen controllers and selection, run an action to get its dialog, and poll the
 * collected messages while pumping WinForms. The static GlobalConfig.Instance and
 * LexwareApiClient.Handler are shared, so each test sets the values it relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.BusinessObjects.Parameters;
using Elledex.Module.Controllers;
using Elledex.Module.Helpers;
using Elledex.Module.Model;
using Elledex.Module.Services;
using Xunit;

namespace Elledex.Tests;

/// <summary>The program's application with the host's strategy of the time-tracking tests (modal windows made, not shown).</summary>
public sealed class OutsideServicesApp : IDisposable
{
    public WinApplication App { get; }
    public TimeTrackingStrategy Strategy { get; }
    public List<string> Messages { get; } = new();
    public OutsideServicesApp()
    {
        App = ElledexStart.Start("OutsideServicesTests");
        App.ShowViewStrategy = Strategy = new TimeTrackingStrategy(App);
        // The startup window is made once here, before any test opens its views.
        Strategy.ShowStartupWindow();
        // Each message is added to Messages under its lock and marked handled, so no message box
        // blocks a test; WaitForMessage reads the same list under the same lock.
        App.ShowViewStrategy.CustomShowMessage += (s, e) => { lock (Messages) Messages.Add(e.MessageOptions.Message); e.Handled = true; };
    }
    public void Dispose()
    {
        // The static handler is cleared so Lexware clients made after this fixture no longer get
        // the queued test answers.
        LexwareApiClient.Handler = null;
        // The forms the strategy made are disposed first, then the main form, then the
        // application.
        foreach (var f in Strategy.Forms) f.Dispose();
        Strategy.MainForm?.Dispose();
        App.Dispose();
    }
}

/// <summary>Answers the Lexware client's requests from a table of "METHOD path" → (status, JSON); records what was sent.</summary>
sealed class LexwareAnswers : HttpMessageHandler
{
    /// <summary>
    /// Answer queues per key, built from the HTTP method, a space, and the path with its query
    /// after /v1/, such as "GET contacts?limit=500&amp;page=0".
    /// </summary>
    public Dictionary<string, Queue<(int Status, string Json)>> Table { get; } = new();
    /// <summary>
    /// Each request's key in arrival order, followed by a space and its body when it has one.
    /// </summary>
    public List<string> Sent { get; } = new();
    /// <summary>
    /// Appends an answer to the key's queue and creates the queue on first use, so answers for one
    /// key come back in the order they were added.
    /// </summary>
    public void Add(string key, string json, int status = 200)
    {
        if (!Table.TryGetValue(key, out var q)) Table[key] = q = new();
        q.Enqueue((status, json));
    }
    protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Substring drops the length of "/v1/" from the start of the path, so a GET of
        // /v1/contacts/c1 gives the key "GET contacts/c1".
        var key = request.Method + " " + request.RequestUri.PathAndQuery.Substring("/v1/".Length);
        lock (Sent) Sent.Add(key + (request.Content == null ? "" : " " + request.Content.ReadAsStringAsync().Result));
        var q = Table.TryGetValue(key, out var found) ? found : null;
        // An unknown key gets 404 with an empty body. A queue with more than one answer gives its
        // next one, but the last answer is only peeked and so repeats for every later request. For
        // example, with POST invoices queued as i1 and then 406, the first post gets i1 and the
        // second and all later posts get the 406.
        var (status, json) = q == null ? (404, "") : q.Count > 1 ? q.Dequeue() : q.Peek();
        var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // A 429 answer carries Retry-After 0, so a client that waits as told retries at once.
        if (status == 429) response.Headers.Add("Retry-After", "0");
        return System.Threading.Tasks.Task.FromResult(response);
    }
}

public class OutsideServicesTests : IClassFixture<OutsideServicesApp>
{
    readonly OutsideServicesApp f;
    /// <summary>
    /// xUnit makes a new instance of the class for each test while the fixture stays shared, so the
    /// collected messages are cleared at the start of each test.
    /// </summary>
    public OutsideServicesTests(OutsideServicesApp fixture) { f = fixture; lock (f.Messages) f.Messages.Clear(); }

    /// <summary>
    /// Opens a list view of T in its own object space, in a view window with a new instance of each
    /// given controller type. The objects to select are looked up by key in that same object space,
    /// so the selection holds the view's own objects.
    /// </summary>
    Window OpenList<T>(IEnumerable<Guid> selected, params Type[] controllers)
    {
        var os = f.App.CreateObjectSpace(typeof(T));
        var view = f.App.CreateListView(os, typeof(T), true);
        var window = f.App.CreateWindow(TemplateContext.View, controllers.Select(c => f.App.CreateController(c)).ToList(), false, false);
        window.SetView(view);
        view.SetSelection(selected.Select(x => os.GetObjectByKey(typeof(T), x)).ToList());
        return window;
    }
    /// <summary>Runs the action and returns the modal window it opened.</summary>
    Window Run(SimpleAction action)
    {
        // Counts the windows the strategy made before the action; if the action adds none, the
        // test fails and names the action's caption.
        var before = f.Strategy.Shown.Count;
        action.DoExecute();
        Assert.True(f.Strategy.Shown.Count > before, "no window: " + action.Caption);
        return f.Strategy.Shown.Last();
    }
    /// <summary>
    /// Polls up to 500 times, 10 ms apart, pumping the WinForms queue each time (about 5 seconds in
    /// all), and returns the latest collected message that contains part. On timeout the exception
    /// lists every collected message.
    /// </summary>
    string WaitForMessage(string part)
    {
        for (int i = 0; i < 500; i++)
        {
            lock (f.Messages) { var m = f.Messages.LastOrDefault(x => x.Contains(part)); if (m != null) return m; }
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
        }
        lock (f.Messages) throw new TimeoutException($"No message with '{part}': {string.Join(" | ", f.Messages)}");
    }
    [Fact]
    public void CollmexUploadAsksTheLoginAndBuildsTheCustomerRecord()
    {
        Guid oid;
        using (var os = f.App.CreateObjectSpace(typeof(Contact)))
        {
            var c = os.CreateObject<Contact>();
            // The company name holds a semicolon and double quotes, which the record's separator
            // and quoting must survive.
            c.CompanyName = "Müller; Söhne \"Bau\"";
            c.LastName = "Müller";
            c.Email1Address = "info@mueller.example";
            os.CommitChanges();
            oid = c.Oid;
        }
        var window = OpenList<Contact>(new[] { oid }, typeof(ContactCollmexUploadController));
        var dialog = Run(window.GetController<ContactCollmexUploadController>().ContactCollmexUpload);
        var credentials = Assert.IsType<CollmexCredentials>(dialog.View.CurrentObject);
        var accept = dialog.GetController<DialogController>();
        Assert.Equal("Hochladen", accept.AcceptAction.Caption);
        credentials.CustomerId = "123456";
        credentials.Username = "user";
        // Without the password nothing is sent: the error shows and the dialog stays.
        accept.AcceptAction.DoExecute();
        Assert.Equal("Bitte alle Felder ausfüllen.", WaitForMessage("Felder"));
        Assert.False(dialog.IsClosed);

        // The record the upload sends for the contact (the server's fixed address is not called here).
        var service = new CollmexService(credentials.CustomerId, credentials.Username, "pw");
        // In the expected record the company field is wrapped in double quotes because of its
        // semicolon, and each inner quote is doubled, so Müller; Söhne "Bau" becomes "Müller;
        // Söhne ""Bau""". DE appears although the call names no country, and the record ends with
        // a single \n.
        Assert.Equal($"CMXKND;1;{oid};\"Müller; Söhne \"\"Bau\"\"\";;Müller;;;;DE;;info@mueller.example\n",
            service.CreateCustomerData(oid.ToString(), "Müller; Söhne \"Bau\"", "", "Müller", email: "info@mueller.example"));
        window.Close();
    }

    /// <summary>Two customers with their appointments in the list; Lexware's answers come from the stand-in handler.</summary>
    (Window window, AppointmentLexwareListViewController controller, Guid[] appointments) LexwareSetup(LexwareAnswers lexware, params (string Customer, string Subject, int Minutes)[] more)
    {
        // Every Lexware client made from here on sends its requests to this handler, until the
        // next setup replaces it or the fixture's Dispose clears it.
        LexwareApiClient.Handler = lexware;
        GlobalConfig.Instance.LexwareAPIKey = "lexware-key";
        GlobalConfig.Instance.LexwareFillDescriptions = true;
        // Both Lexware customers share one billing address; c1 is a company and c2 a person,
        // numbered 1001 and 1002 like the contacts made below.
        const string address = "\"addresses\":{\"billing\":[{\"street\":\"Hauptstr. 1\",\"zip\":\"10115\",\"city\":\"Berlin\",\"countryCode\":\"DE\"}]}";
        string acme = "{\"id\":\"c1\",\"organizationId\":\"o1\",\"roles\":{\"customer\":{\"number\":1001}},\"company\":{\"name\":\"Acme GmbH\"}," + address + "}";
        string berg = "{\"id\":\"c2\",\"organizationId\":\"o1\",\"roles\":{\"customer\":{\"number\":1002}},\"person\":{\"firstName\":\"Bea\",\"lastName\":\"Berg\"}," + address + "}";
        // Lists are read 500 at a time, and each list has an empty page 1 after its full page 0.
        lexware.Add("GET contacts?limit=500&page=0", "{\"content\":[" + acme + "," + berg + "]}");
        lexware.Add("GET contacts?limit=500&page=1", "{\"content\":[]}");
        lexware.Add("GET contacts/c1", acme);
        lexware.Add("GET contacts/c2", berg);
        lexware.Add("GET articles?limit=500&page=0", "{\"content\":[{\"id\":\"a1\"},{\"id\":\"a2\"}]}");
        lexware.Add("GET articles?limit=500&page=1", "{\"content\":[]}");
        // Two articles: Beratung at 100 net per h and FahrtkostenKM at 0.3 net per km, both taxed
        // at 19.
        lexware.Add("GET articles/a1", "{\"id\":\"a1\",\"title\":\"Beratung\",\"description\":\"Beratung\",\"type\":\"SERVICE\",\"unitName\":\"h\",\"price\":{\"netPrice\":100,\"grossPrice\":119,\"leadingPrice\":\"NET\",\"taxRate\":19}}");
        lexware.Add("GET articles/a2", "{\"id\":\"a2\",\"title\":\"FahrtkostenKM\",\"description\":\"FahrtkostenKM\",\"type\":\"SERVICE\",\"unitName\":\"km\",\"price\":{\"netPrice\":0.3,\"grossPrice\":0.36,\"leadingPrice\":\"NET\",\"taxRate\":19}}");
        // The organization names p1 as its default payment condition, whose 14-day term appears
        // later in the posted invoice.
        lexware.Add("GET organizations/o1", "{\"id\":\"o1\",\"defaultPaymentConditionId\":\"p1\"}");
        lexware.Add("GET payment-conditions/p1", "[{\"id\":\"p1\",\"organizationDefault\":true,\"paymentTermLabelTemplate\":\"Zahlbar in 14 Tagen\",\"paymentTermDuration\":14}]");

        var ids = new List<Guid>();
        using (var os = f.App.CreateObjectSpace(typeof(Appointment)))
        {
            // One activity named Beratung with cost rate 100, matching the Beratung article, is
            // given to every appointment.
            var activity = os.CreateObject<Activity>();
            activity.Name = "Beratung";
            activity.CostRate = 100;
            // Three appointments are always made, 90 and 45 minutes for 1001 and 60 for 1002, plus
            // any passed in more. All start at 9:00 on the same day, so 1001 has 135 minutes,
            // which is 2.25 hours.
            foreach (var (customer, subject, minutes) in new[] { ("1001", "Workshop", 90), ("1001", "Nachbereitung", 45), ("1002", "Telefonat", 60) }.Concat(more))
            {
                // A contact is looked up by customer number and made only when none is found: 1002
                // as the person Bea Berg, 1001 as Acme GmbH, and any other number as Unbekannt
                // GmbH, a name the Lexware answers do not contain.
                var contact = os.FindObject<Contact>(new DevExpress.Data.Filtering.BinaryOperator(nameof(Contact.CustomerID), customer));
                if (contact == null)
                {
                    contact = os.CreateObject<Contact>();
                    contact.CustomerID = customer;
                    if (customer == "1002") { contact.FirstName = "Bea"; contact.LastName = "Berg"; }
                    else contact.CompanyName = customer == "1001" ? "Acme GmbH" : "Unbekannt GmbH";
                }
                var a = os.CreateObject<Appointment>();
                a.Subject = subject;
                a.StartOn = new DateTime(2025, 3, 3, 9, 0, 0);
                a.EndOn = a.StartOn.AddMinutes(minutes);
                a.Contact = contact;
                a.Activity = activity;
                a.BillingStatus = AppointmentBillingStatus.Open;
                // Keys are collected in creation order, which is the order Status reports them in.
                ids.Add(a.Oid);
            }
            os.CommitChanges();
        }
        var window = OpenList<Appointment>(ids, typeof(AppointmentLexwareListViewController));
        var controller = window.GetController<AppointmentLexwareListViewController>();
        Assert.True(controller.Active && controller.LexwareTestInvoice.Active);
        return (window, controller, ids.ToArray());
    }
    /// <summary>
    /// Reads each appointment's billing status in the order of the given keys from a fresh object
    /// space, so it shows what the runs committed.
    /// </summary>
    AppointmentBillingStatus?[] Status(Guid[] ids)
    {
        using var os = f.App.CreateObjectSpace(typeof(Appointment));
        return ids.Select(id => os.GetObjectByKey<Appointment>(id).BillingStatus).ToArray();
    }

    [Fact]
    public void LexwareTestRunWritesItsPreviewAndTheRealRunPostsOneInvoicePerCustomer()
    {
        // A new temporary folder becomes the desktop through XDG_DESKTOP_DIR, and the test looks
        // for the preview file there; the finally block clears the variable and deletes the
        // folder.
        var desktop = Path.Combine(Path.GetTempPath(), "lexware-desktop-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(desktop);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        var lexware = new LexwareAnswers();
        // Only one answer is queued, so every invoice post gets i1.
        lexware.Add("POST invoices", "{\"id\":\"i1\",\"resourceUri\":\"https://api.lexware.io/v1/invoices/i1\"}");
        var (window, controller, ids) = LexwareSetup(lexware);
        // The call at Bea Berg's took 20 km one way at 0.50 per km: travel costs of 10.00.
        var call = window.View.ObjectSpace.GetObjectByKey<Appointment>(ids[2]);
        (call.BillingInfoTravelDistance, call.BillingInfoTravelCostPerDistance) = (20, 0.5m);
        window.View.ObjectSpace.CommitChanges();
        try
        {
            // The test run writes a preview that holds both customers, 2.25 hours of Beratung for
            // 1001 (decimal commas are read as points) and the descriptions of 1001's two
            // appointments; nothing is posted and every appointment stays Open.
            Run(controller.LexwareTestInvoice).GetController<DialogController>().AcceptAction.DoExecute();
            WaitForMessage("Testlauf abgeschlossen");
            var preview = File.ReadAllText(Directory.GetFiles(desktop, "Lexware_Testlauf_*.txt").Single());
            Assert.Contains("Kunde: 1001", preview);
            Assert.Contains("2.25 × Beratung", preview.Replace(',', '.'));
            Assert.Contains("- Workshop\n- Nachbereitung", preview.Replace("\r", ""));
            Assert.Contains("Kunde: 1002", preview);
            Assert.DoesNotContain(lexware.Sent, s => s.StartsWith("POST"));
            Assert.All(Status(ids), s => Assert.Equal(AppointmentBillingStatus.Open, s));

            // The real run posts one invoice per customer, 1001 first, and sets every appointment
            // to Billed.
            Run(controller.LexwareCreateInvoice).GetController<DialogController>().AcceptAction.DoExecute();
            Assert.Equal("Folgende Kunden wurden abgerechnet:\n1001\n1002", WaitForMessage("abgerechnet"));
            var posts = lexware.Sent.Where(s => s.StartsWith("POST invoices")).ToList();
            Assert.Equal(2, posts.Count);
            Assert.Contains("\"contactId\":\"c1\"", posts[0]);
            Assert.Contains("\"quantity\":2.25", posts[0]);
            Assert.Contains("\"paymentTermDuration\":14", posts[0]);
            // No service period in the filter: the invoice is a delivery on its invoice date.
            Assert.Contains("\"shippingType\":\"delivery\"", posts[0]);
            Assert.Contains("\"contactId\":\"c2\"", posts[1]);
            // Both ways are invoiced at the recorded rate: 40 km at 0.50.
            Assert.Matches("\"quantity\":40[,}].*\"grossAmount\":0\\.50?[,}]", posts[1]);
            Assert.All(Status(ids), s => Assert.Equal(AppointmentBillingStatus.Billed, s));
        }
        finally
        {
            window.Close();
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
            Directory.Delete(desktop, true);
        }
    }

    [Fact]
    public void LexwareWaitsOnTheRateLimitAndARefusedInvoiceOrAnUnknownCustomerLeavesOnlyThatCustomerOpen()
    {
        var lexware = new LexwareAnswers();
        // The first list request hits the rate limit, the repeat gets the contacts.
        lexware.Add("GET contacts?limit=500&page=0", "{\"message\":\"Too many requests\"}", 429);
        // The 429 is queued before LexwareSetup adds the contacts page, so that key's queue holds
        // the 429 and then the list: the first request takes the 429 and the repeat gets the list.
        // Invoice posts get i1 first and then 406.
        lexware.Add("POST invoices", "{\"id\":\"i1\"}");
        lexware.Add("POST invoices", "{\"message\":\"Invalid lineItems\"}", 406);
        // Customer 1003 is not in Lexware, and master data may not be created there.
        GlobalConfig.Instance.LexwareCreateMasterData = false;
        // The extra appointment adds customer 1003 with 30 minutes and a contact named Unbekannt
        // GmbH.
        var (window, controller, ids) = LexwareSetup(lexware, ("1003", "Vorgespräch", 30));
        try
        {
            Run(controller.LexwareCreateInvoice).GetController<DialogController>().AcceptAction.DoExecute();
            // A single error message gathers the failed customers: 1002's refused invoice with the
            // server's text, and 1003's contact that could not be found.
            var error = WaitForMessage("Fehler bei folgenden Kundennummern");
            Assert.Contains("1002: Lexware: 406", error);
            Assert.Contains("Invalid lineItems", error);
            Assert.Contains("1003: Kontakt 'Unbekannt GmbH' konnte nicht eindeutig in Lexware gefunden werden.", error);
            lock (f.Messages)
            {
                // The rate-limit wait is announced exactly once, and 1001 is still reported as
                // billed.
                Assert.Single(f.Messages, m => m == "⏳ Warte auf Lexware…");
                Assert.Contains("Folgende Kunden wurden abgerechnet:\n1001", f.Messages);
            }
            // Statuses in creation order: both of 1001's appointments are Billed, while 1002's and
            // 1003's are still Open.
            Assert.Equal(new AppointmentBillingStatus?[] { AppointmentBillingStatus.Billed, AppointmentBillingStatus.Billed, AppointmentBillingStatus.Open, AppointmentBillingStatus.Open }, Status(ids));
        }
        finally { window.Close(); }
    }

    [Fact]
    public void DeepLOffersItsChoicesOnlyWithAKeyAndKeepsTheChosenToneOrStyleForTheUser()
    {
        // Opens a new draft in a detail view in its own object space, with only the DeepL write
        // controller in the window.
        Window Open()
        {
            var os = f.App.CreateObjectSpace(typeof(EmailDraftDocument));
            var draft = os.CreateObject<EmailDraftDocument>();
            var window = f.App.CreateWindow(TemplateContext.View, new Controller[] { f.App.CreateController<EmailDraftDocumentDeepLWriteDetailViewControllerWin>() }, false, false);
            window.SetView(f.App.CreateDetailView(os, draft));
            return window;
        }
        // Finds the single item with the caption among the top-level items and their children.
        static ChoiceActionItem Item(SingleChoiceAction action, string caption) =>
            action.Items.Concat(action.Items.SelectMany(i => i.Items)).Single(i => i.Caption == caption);
        // Returns the caption of the one child item with the State_Validation_Valid image;
        // Assert.Single fails if no item or several items carry it.
        static string Marked(SingleChoiceAction action) =>
            Assert.Single(action.Items.SelectMany(i => i.Items), i => i.ImageName == "State_Validation_Valid").Caption;

        GlobalConfig.Instance.DeeplAPIKey = null;
        var window = Open();
        // With no API key the action is not active.
        Assert.False(window.GetController<EmailDraftDocumentDeepLWriteDetailViewControllerWin>().DeepLAction.Active);
        window.Dispose();

        GlobalConfig.Instance.DeeplAPIKey = "deepl-key:fx";
        try
        {
            window = Open();
            var deepl = window.GetController<EmailDraftDocumentDeepLWriteDetailViewControllerWin>().DeepLAction;
            Assert.True(deepl.Active);
            // With a key set, a new view marks Ton: Standard; choosing Stil: Geschäftlich moves
            // the mark to that item.
            Assert.Equal("Ton: Standard", Marked(deepl));
            deepl.DoExecute(Item(deepl, "Stil: Geschäftlich"));
            Assert.Equal("Stil: Geschäftlich", Marked(deepl));
            // Closing the view (the host disposes its window) stores the choice.
            window.Dispose();
            // The choice is stored as style:Business in the user's common settings.
            Assert.Equal("style:Business", f.App.GetUserSettings().Common.DeeplUserSettings);

            // The next view starts with the user's choice.
            window = Open();
            Assert.Equal("Stil: Geschäftlich", Marked(window.GetController<EmailDraftDocumentDeepLWriteDetailViewControllerWin>().DeepLAction));
            window.Dispose();
        }
        finally
        {
            // The key and the stored choice are reset so other tests in the shared application
            // start with neither.
            GlobalConfig.Instance.DeeplAPIKey = null;
            f.App.GetUserSettings().Common.DeeplUserSettings = null;
        }
    }

    [Fact]
    public void DevOpsWorkItemLinksWiqlLiteralsAndDoneStates()
    {
        // GetUrl builds the work-item link from the number. IsWorkItemUrl accepts that link even
        // in upper case, rejects another project's link and returns false for null.
        var url = DevOpsWorkItemService.GetUrl(42);
        Assert.Equal("https://dev.azure.com/example-org/Elledex/_workitems/edit/42", url);
        Assert.True(DevOpsWorkItemService.IsWorkItemUrl(url.ToUpperInvariant()));
        Assert.False(DevOpsWorkItemService.IsWorkItemUrl("https://dev.azure.com/example-org/Other/_workitems/edit/42"));
        Assert.False(DevOpsWorkItemService.IsWorkItemUrl(null));
        // EscapeWiql is private and static, so it is reached by reflection; it doubles a single
        // quote inside a WIQL string literal.
        var escape = typeof(DevOpsWorkItemService).GetMethod("EscapeWiql", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Assert.Equal("O''Brien", escape.Invoke(null, new object[] { "O'Brien" }));
        // The cases show that IsDone ignores the case of the state: Resolved counts as done for a
        // Bug but not for a Task, Closed counts for a Task, and Active does not count for a Bug.
        bool Done(string type, string state) => new DevOpsWorkItemStatus(1, type, state, "t", null, 0, new List<string>()).IsDone;
        Assert.True(Done("Bug", "resolved"));
        Assert.False(Done("Task", "Resolved"));
        Assert.True(Done("Task", "closed"));
        Assert.False(Done("Bug", "Active"));
    }
}
