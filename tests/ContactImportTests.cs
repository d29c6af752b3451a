/*
 * Tests the import of contacts from an external view store into the application's contacts. The
 * class fixture stores the view's connection string in GlobalConfig and defines a published bool
 * user property on Contact before the application starts on an in-memory store. Each test replaces
 * the view's rows through a separate data layer, runs the import through the contact list's action
 * or directly on an object space's data layer, and reads contacts back in a fresh object space.
 * All tests share one application and store, and contacts from earlier tests stay, so every lookup
 * filters by a ForeignID prefix.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using Elledex.ContactImport.Module;
using Elledex.ContactImport.Module.BusinessObjects;
using Elledex.ContactImport.Module.Controllers;
using Elledex.Module;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.UserProperties.Module;
using Xunit;

namespace Elledex.Tests;

/// <summary>The program started with GlobalConfig.ConnectionStringContactImporter pointing at the external view's store.</summary>
public sealed class ContactImportFixture : IDisposable
{
    /// <summary>
    /// EditView opens its data layer with this same string, which the fixture also stores as the
    /// importer's connection string.
    /// </summary>
    public const string ViewCs = "XpoProvider=InMemoryDataStore;Database=ITC_ElleDexAdressen_Tests";
    public XafApplication App { get; }

    public ContactImportFixture()
    {
        const string cs = "XpoProvider=InMemoryDataStore;Database=ContactImportTests";
        ElledexModule.CS = cs.ToSecureString(true);
        // Commit runs the change on the store before Start. The first existing GlobalConfig is
        // reused, otherwise one is created. The user property is therefore defined before the
        // application loads.
        ElledexStart.Commit(cs, uow =>
        {
            (uow.Query<GlobalConfig>().FirstOrDefault() ?? new GlobalConfig(uow)).ConnectionStringContactImporter = ViewCs;
            // The first test reads this property back with GetMemberValue after the view row set
            // UPBelegSperre to true.
            var info = new UserPropertyInfo(uow);
            (info.ObjectType, info.Name, info.Type, info.IsPublished) = (typeof(Contact), "UPBelegSperre", typeof(bool), true);
        });
        App = ElledexStart.Start(cs);
    }

    public void Dispose() => App.Dispose();
}

public class ContactImportTests : IClassFixture<ContactImportFixture>
{
    readonly XafApplication app;
    public ContactImportTests(ContactImportFixture fixture) => app = fixture.App;

    /// <summary>Changes the external view through its own data layer (a dictionary that knows only ContactView).</summary>
    static void EditView(Action<UnitOfWork> change)
    {
        // This dictionary knows only ContactView, so DatabaseAndSchema creates just the view's
        // table and touches none of the application's classes.
        var dict = new ReflectionDictionary();
        dict.CollectClassInfos(typeof(ContactView));
        using var dl = new SimpleDataLayer(dict, XpoDefault.GetConnectionProvider(ContactImportFixture.ViewCs, AutoCreateOption.DatabaseAndSchema));
        using var uow = new UnitOfWork(dl);
        change(uow);
        uow.CommitChanges();
    }

    static void SetViewRows(params Action<ContactView>[] rows) => EditView(uow =>
    {
        // Every existing view row is deleted first, so the view holds exactly the rows this call
        // passes in. Each action fills one new ContactView.
        uow.Delete(uow.Query<ContactView>().ToList());
        foreach (var fill in rows) fill(new ContactView(uow));
    });

    /// <summary>Runs the import on the data layer of an object space of the application, as the controller does.</summary>
    void Import()
    {
        // The object space is disposed after the import. The importer gets only its data layer.
        using var os = app.CreateObjectSpace(typeof(Contact));
        new ContactImporter().StartImport(((XPObjectSpace)os).Session.DataLayer);
    }

    /// <summary>
    /// A contact with a null ForeignID yields null from ?., and null == true is false, so it is
    /// skipped.
    /// </summary>
    Contact[] Contacts(IObjectSpace os, string foreignIdPrefix) => os.GetObjects<Contact>().Where(c => c.ForeignID?.StartsWith(foreignIdPrefix) == true).ToArray();

    [Fact]
    public void ImportActionOnContactListImportsTheViewRows()
    {
        Assert.Contains(app.Modules, m => m is ContactImporterModule);
        SetViewRows(cv =>
        {
            cv.Oid = "4711"; cv.CustomerID = "K100"; cv.CompanyName = " Acme GmbH "; cv.FirstName = "Hans"; cv.LastName = "Meier"; cv.UPBelegSperre = true;
            cv.AdrFeld1 = "Kunde"; cv.BusinessAddressStreet = "Hauptstr. 1"; cv.BusinessAddressCity = "Köln";
            cv.BusinessAddressPostalCode = "50667"; cv.BusinessAddressCountry = "Deutschland";
            cv.BusinessTelephoneNumber = "0221 1"; cv.BusinessFaxNumber = "0221 2"; cv.HomeTelephoneNumber = "0221 3"; cv.MobileTelephoneNumber = "0171 4";
        });

        // The frame holds the module's controller as the contact list would (the list's other controllers are not needed).
        var os = app.CreateObjectSpace(typeof(Contact));
        var window = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<ImportContactsController>() }, false, false);
        window.SetView(app.CreateListView(os, typeof(Contact), true));
        var action = window.GetController<ImportContactsController>().ImportContactsAction;
        // This wait pumps WinForms messages for at most 400 × 25 ms, about 10 s, until the action
        // is enabled again.
        action.DoExecute();
        // The action's handler continues on the UI thread after the import: the test pumps its messages.
        for (var i = 0; i < 400 && !action.Enabled.ResultValue; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(25); }
        Assert.True(action.Enabled.ResultValue);

        // An import that fails (here: the view's connection string names no provider) enables the action again,
        // and its error goes to the UI thread's loop.
        var (viewConnection, context, ui) = (ContactImporter.GetConnectionString(), SynchronizationContext.Current, new TestThreadContext());
        // No provider matches this name, so XPO throws
        // CannotFindAppropriateConnectionProviderException. The assertion below expects that type.
        ContactImporter.SetConnectionString("XpoProvider=Unbekannt");
        // With AutoInstall off, creating WinForms controls does not replace the test's context set
        // on the next line.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(ui);
        Exception reported = null;
        try
        {
            action.DoExecute();
            for (var i = 0; i < 400 && reported == null; i++)
            {
                // The loop ends at the first exception that Run rethrows from the context's queue.
                try { ui.Run(); } catch (Exception ex) { reported = ex; }
                Thread.Sleep(25);
            }
        }
        finally
        {
            // These restores run in finally, so later tests get the previous context and the
            // view's real connection string even if the action throws.
            SynchronizationContext.SetSynchronizationContext(context);
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
            ContactImporter.SetConnectionString(viewConnection);
        }
        Assert.IsType<DevExpress.Xpo.DB.Exceptions.CannotFindAppropriateConnectionProviderException>(reported);
        Assert.True(action.Enabled.ResultValue);
        window.Close();

        using var check = app.CreateObjectSpace(typeof(Contact));
        var contact = Contacts(check, "4711").Single();
        // The view's " Acme GmbH " comes back as "Acme GmbH", trimmed.
        Assert.Equal(("K100", "Acme GmbH", "Hans", "Meier", "Kunde"), (contact.CustomerID, contact.CompanyName, contact.FirstName, contact.LastName, contact.AdrField1?.Name));
        Assert.Equal(("Hauptstr. 1", "Köln", "50667", "Deutschland"), (contact.BusinessAddress.Street, contact.BusinessAddress.City, contact.BusinessAddress.ZipPostal, contact.BusinessAddress.Country?.Name));
        Assert.Equal(MailingAddress.Business, contact.SelectedMailingAddress);
        Assert.Equal(new[] { "0221 1", "0221 2", "0221 3", "0171 4" },
            new[] { PhoneType.Business, PhoneType.FaxBusiness, PhoneType.HomePhone, PhoneType.Mobile }.Select(t => contact.TryGetPhoneNumber(t)?.Number));
        // The generated ID is "A" followed by exactly 11 digits.
        Assert.Matches("^A[0-9]{11}$", contact.OIContactID);
        Assert.Equal(true, contact.GetMemberValue("UPBelegSperre"));
    }

    [Fact]
    public void ImportUpdatesTheContactWithTheSameForeignId()
    {
        SetViewRows(cv => { cv.Oid = "U1"; cv.CompanyName = "Alt"; cv.BusinessTelephoneNumber = "111"; cv.BusinessAddressStreet = "Alte Str. 1"; cv.BusinessAddressCity = "Bonn"; });
        Import();
        // This counts every Address row, so the test shows that the second import adds no address.
        int Addresses() { using var os = app.CreateObjectSpace(typeof(Address)); return os.GetObjects<Address>().Count; }
        var addresses = Addresses();
        // The view still holds the single row U1, and it is changed in place.
        EditView(uow => { var cv = uow.Query<ContactView>().Single(); cv.CompanyName = "Neu"; cv.BusinessTelephoneNumber = "222"; cv.BusinessAddressStreet = "Neue Str. 2"; });
        Import();

        using var os = app.CreateObjectSpace(typeof(Contact));
        var contact = Contacts(os, "U1").Single();
        Assert.Equal("Neu", contact.CompanyName);
        Assert.Equal(new[] { "222" }, contact.PhoneNumbers.Where(p => p.PhoneType == PhoneType.Business).Select(p => p.Number));
        // The contact's business address is updated in place: no second address row.
        Assert.Equal(("Neue Str. 2", addresses), (contact.BusinessAddress.Street, Addresses()));
    }

    [Fact]
    public void ContactsMissingFromTheViewAreDeletedOnlyUpTo250()
    {
        // The row "keep" keeps one contact present in the view through both imports.
        SetViewRows(cv => cv.Oid = "keep");
        Import();
        void AddLocal(int count, string prefix)
        {
            using var os = app.CreateObjectSpace(typeof(Contact));
            for (var i = 0; i < count; i++) os.CreateObject<Contact>().ForeignID = prefix + i;
            os.CommitChanges();
        }

        // The contacts gone0 to gone249 (250 of them) are missing from the view, and the import is
        // expected to delete them all.
        AddLocal(250, "gone");
        Import();
        using (var os = app.CreateObjectSpace(typeof(Contact)))
            Assert.Equal((0, 1), (Contacts(os, "gone").Length, Contacts(os, "keep").Length));

        // The contacts many0 to many250 (251 of them) are missing, and the test expects none
        // deleted and keep still present.
        AddLocal(251, "many");
        Import();
        using (var os = app.CreateObjectSpace(typeof(Contact)))
            Assert.Equal((251, 1), (Contacts(os, "many").Length, Contacts(os, "keep").Length));
    }
}
