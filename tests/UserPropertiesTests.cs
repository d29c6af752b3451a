/*
 * Tests user-defined properties of Contact across two starts of the application. Definitions are
 * saved as UserPropertyInfo records in one run, and the checks run in a later run on the same
 * in-memory database, where each definition has become a member of Contact's type info and an item
 * in its model. The class fixture performs the two starts once for all tests of the class. The
 * schema-update test makes its own starts on a separate database and restores the global messaging
 * and the update marker file afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win.Core;
using Elledex.Module.BusinessObjects;
using Elledex.UserProperties.Module;
using Elledex.UserProperties.Module.Win;
using Elledex.UserProperties.Module.Win.Controllers;
using Xunit;

namespace Elledex.Tests;

/// <summary>A stored and a calculated user property of Contact defined at one start; the program started again.</summary>
public sealed class UserPropertiesFixture : IDisposable
{
    /// <summary>
    /// The application of the second start. Both test methods use it without disposing it; the
    /// fixture disposes it once at the end.
    /// </summary>
    public XafApplication App { get; }

    public UserPropertiesFixture()
    {
        // Both starts must reach the same database name, or the second run finds no definitions
        // and the members asserted below are missing.
        const string cs = "XpoProvider=InMemoryDataStore;Database=UserPropertiesTests";
        // The first run only writes the definitions and is disposed before the second start,
        // because the tests expect the new members only at the next start.
        using (var first = ElledexStart.Start(cs))
        using (var os = first.CreateObjectSpace(typeof(UserPropertyInfo)))
        {
            // A stored property: a string with the predefined values "A;B", marked published so it
            // is applied without a schema update.
            var stored = os.CreateObject<UserPropertyInfo>();
            (stored.ObjectType, stored.Name, stored.Type, stored.PredefinedValues, stored.IsPublished) = (typeof(Contact), "Kunden Gruppe", typeof(string), "A;B", true);
            // A calculated property: it gets an Expression, and the tests expect it to be neither
            // stored nor writable.
            var calculated = os.CreateObject<UserPropertyInfo>();
            (calculated.ObjectType, calculated.Name, calculated.Type) = (typeof(Contact), "Anzeige", typeof(string));
            calculated.Expression = "Concat([FirstName], ' ', [LastName])";
            os.CommitChanges();
        }
        App = ElledexStart.Start(cs);
    }

    public void Dispose() => App.Dispose();
}

public class UserPropertiesTests : IClassFixture<UserPropertiesFixture>
{
    readonly XafApplication app;
    public UserPropertiesTests(UserPropertiesFixture fixture) => app = fixture.App;

    [Fact]
    public void UserPropertyIsAddedToContactAtNextStartAndStored()
    {
        // The member name is "UP" plus the definition's name without spaces: "Kunden Gruppe" is
        // looked up as "UPKundenGruppe".
        var member = app.TypesInfo.FindTypeInfo(typeof(Contact)).FindMember("UPKundenGruppe");
        // The display name keeps the space, and a string member is expected to have size 100 and
        // be persistent.
        Assert.Equal(("Kunden Gruppe", 100, true), (member.DisplayName, member.Size, member.IsPersistent));
        var detailView = (DevExpress.ExpressApp.Model.IModelDetailView)app.Model.Views["Contact_DetailView"];
        // The predefined values reach the property editor of Contact's detail view, and the editor
        // sits in a "UserProperties" group under "Main".
        Assert.Equal("A;B", ((DevExpress.ExpressApp.Model.IModelPropertyEditor)detailView.Items["UPKundenGruppe"]).PredefinedValues);
        var tab = (DevExpress.ExpressApp.Model.IModelLayoutGroup)((DevExpress.ExpressApp.Model.IModelLayoutGroup)detailView.Layout["Main"])["UserProperties"];
        Assert.NotNull(tab["UPKundenGruppe"]);

        Guid oid;
        using (var os = app.CreateObjectSpace(typeof(Contact)))
        {
            var contact = os.CreateObject<Contact>();
            // Contact has no compiled property for the member, so the value is set and read
            // through the member info.
            member.SetValue(contact, "B");
            os.CommitChanges();
            oid = contact.Oid;
        }
        // A fresh object space reloads the contact from the database, so the check proves the
        // value was stored and not just held in memory.
        using var check = app.CreateObjectSpace(typeof(Contact));
        Assert.Equal("B", member.GetValue(check.GetObjectByKey<Contact>(oid)));
    }

    [Fact]
    public void CalculatedUserPropertyFollowsItsExpressionAndIsNotStored()
    {
        var member = app.TypesInfo.FindTypeInfo(typeof(Contact)).FindMember("UPAnzeige");
        Assert.Equal((false, true), (member.IsPersistent, member.IsReadOnly));
        using var os = app.CreateObjectSpace(typeof(Contact));
        var contact = os.CreateObject<Contact>();
        (contact.FirstName, contact.LastName) = ("Hans", "Meier");
        // Concat joins first name, a space and last name, giving "Hans Meier".
        Assert.Equal("Hans Meier", member.GetValue(contact));
        // After a first name changes, the value follows at once, so the member is computed on
        // every read.
        contact.FirstName = "Eva";
        Assert.Equal("Eva Meier", member.GetValue(contact));
    }
}

public class UserPropertiesSchemaUpdateTests
{
    /// <summary>
    /// Replaces the message box: it records the last text shown and answers OK, so the action can
    /// run without a dialog.
    /// </summary>
    sealed class RecordingMessaging : Messaging
    {
        public string Shown;
        public override DialogResult Show(string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Shown = message;
            return DialogResult.OK;
        }
    }

    [Fact]
    public void UpdateSchemaActionPublishesPendingPropertiesAtNextStart()
    {
        const string cs = "XpoProvider=InMemoryDataStore;Database=UserPropertiesSchemaUpdate";
        // A marker left by an earlier run would make the File.Exists check below pass without the
        // action having run.
        UserPropertiesWinModule.DeleteUpdateDBFile();
        var messaging = new RecordingMessaging();
        // DefaultMessaging is global, so the previous instance is kept and restored in the finally
        // block.
        var previous = Messaging.DefaultMessaging;
        Messaging.DefaultMessaging = messaging;
        try
        {
            using (var first = ElledexStart.Start(cs))
            {
                using (var os = first.CreateObjectSpace(typeof(UserPropertyInfo)))
                {
                    var pending = os.CreateObject<UserPropertyInfo>();
                    (pending.ObjectType, pending.Name, pending.Type) = (typeof(Contact), "Neu", typeof(int));
                    os.CommitChanges();
                }
                var listOs = first.CreateObjectSpace(typeof(UserPropertyInfo));
                // A window made with only this controller and no others, holding the list of
                // definitions the action works on.
                var window = first.CreateWindow(TemplateContext.View, new Controller[] { first.CreateController<UserPropertyInfoController>() }, false, false);
                window.SetView(first.CreateListView(listOs, typeof(UserPropertyInfo), true));
                var action = (SimpleAction)window.GetController<UserPropertyInfoController>().Actions["UserPropertyInfoController.UpdateDB"];
                Assert.True(action.Enabled.ResultValue && action.Active.ResultValue);
                // Running the action is expected to write the marker file and show a message that
                // mentions the new property.
                action.DoExecute();
                window.Close();
            }
            Assert.True(File.Exists(UserPropertiesWinModule.GetUpdateDBFilePath()));
            Assert.Contains("neu", messaging.Shown);

            // Next start: the pending definition is in the types; the update (as on a version mismatch) publishes it.
            using var next = ElledexStart.Start(cs);
            Assert.NotNull(next.TypesInfo.FindTypeInfo(typeof(Contact)).FindMember("UPNeu"));
            // The database update, as on a version mismatch, publishes the pending definition and
            // is expected to delete the marker file.
            next.CreateDatabaseUpdater().Update();
            using var check = next.CreateObjectSpace(typeof(UserPropertyInfo));
            Assert.True(check.GetObjects<UserPropertyInfo>().Single(x => x.Name == "UPNeu").IsPublished);
            Assert.False(File.Exists(UserPropertiesWinModule.GetUpdateDBFilePath()));
        }
        finally
        {
            Messaging.DefaultMessaging = previous;
            // Deleting the marker again keeps later runs of this test independent of this one.
            UserPropertiesWinModule.DeleteUpdateDBFile();
        }
    }
}
