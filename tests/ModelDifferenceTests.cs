using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.BaseImpl;
using Elledex.Module.Controllers;
using Elledex.Module.Model;
using Xunit;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

public class ModelDifferenceTests
{
    const string Global = "<Application><Views><ListView Id=\"Contact_ListView\" IsFooterVisible=\"True\" /></Views></Application>";

    /// <summary>A user setting toggled in the task list and the list's layout are saved as the user's model differences;
    /// the next logon on the database has them on top of the global model differences, which stay out of the user's row.</summary>
    [Fact]
    public void TheUsersModelChangesAreLoadedAtTheNextLogonOnTopOfTheGlobalModel()
    {
        bool before;
        using (var app = ElledexStart.Start("ModelDifferenceTests"))
        {
            // The global model differences (made by the shared store at the first logon) as a view was published to them.
            using (var os = app.CreateObjectSpace(typeof(ModelDifference)))
            {
                os.GetObjects<ModelDifference>().Single(d => d.UserId == null).Aspects.Single().Xml = Global;
                os.CommitChanges();
            }
            // The toggle saves the model changes itself; the group panel shown in the task list is saved when the main window closes.
            var main = app.CreateWindow(TemplateContext.ApplicationWindow, null, false, true);
            var list = app.CreateWindow(TemplateContext.View, new Controller[] { app.CreateController<UserSettingsController>() }, false, false);
            list.SetView(app.CreateListView(app.CreateObjectSpace(typeof(Task)), typeof(Task), true));
            before = app.GetUserSettings().Task.ShowTasksCompleted;
            list.Controllers.Values.SelectMany(c => c.Actions).OfType<SimpleAction>().First(a => a.Caption.StartsWith("Erledigte Vorgänge in Listen anzeigen")).DoExecute();
            ((IModelListView)list.View.Model).IsGroupPanelVisible = true;
            list.Close();
            main.Close();
        }
        using (var next = ElledexStart.Start("ModelDifferenceTests"))
        {
            Assert.Equal(!before, next.GetUserSettings().Task.ShowTasksCompleted);
            Assert.True(((IModelListView)next.Model.Views["Task_ListView"]).IsGroupPanelVisible);
            Assert.True(((IModelListView)next.Model.Views["Contact_ListView"]).IsFooterVisible);
            var user = next.CreateObjectSpace(typeof(ModelDifference)).GetObjects<ModelDifference>().Single(d => d.UserId == SecuritySystem.CurrentUserId.ToString());
            Assert.Equal("Win", user.ContextId);
            Assert.DoesNotContain("Contact_ListView", user.Aspects.Single().Xml);
        }
    }
}
