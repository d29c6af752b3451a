using System.Linq;
using System.Threading;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid;
using Elledex.Module.BusinessObjects;
using Xunit;
using Forms = System.Windows.Forms;

namespace Elledex.Tests;

public class HostGridTests
{
    /// <summary>The main window as the host builds it: a grid list view shows the GridListEditor's grid, whose selected
    /// rows are the view's selection, and the status line shows the product's row counts (UpdateWindowStatusMessagesController).</summary>
    [Fact]
    public void GridListViewShowsTheEditorsGridAndTheProductsRowCountsInTheStatusLine()
    {
        var app = ElledexStart.Start("HostGridTests");
        using (var os = app.CreateObjectSpace(typeof(Contact)))
        {
            os.CreateObject<Contact>().LastName = "Grid-A";
            os.CreateObject<Contact>().LastName = "Grid-B";
            os.CommitChanges();
        }
        // The throttled grid events post to the UI thread's context (the test thread's queue); Mono's controls would put
        // their WinForms context in its place.
        var ui = new TestThreadContext();
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);
        Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        // The licence warning (no licence is stored) is answered without a box.
        DevExpress.XtraEditors.XtraMessageBox.Answer = (_, _) => Forms.DialogResult.OK;
        XafWindowForm main = null;
        try
        {
            app.ShowViewStrategy.ShowStartupWindow();
            main = (XafWindowForm)((WinShowViewStrategyBase)app.ShowViewStrategy).MainForm;
            main.Window.GetController<ShowNavigationItemController>().ShowNavigationItemAction
                .DoExecute(new ChoiceActionItem("Contact_ListView", "Contact_ListView", new ViewShortcut("Contact_ListView", null)));
            var list = (ListView)main.Window.View;
            var grid = Assert.IsType<GridControl>(list.Control);
            Assert.Same(((GridListEditor)list.Editor).Grid, grid);
            main.Show();
            grid.DataGridView.SelectAll();
            var rows = grid.DataGridView.Rows.Count;
            string Status() => main.Controls.OfType<Forms.StatusStrip>().Single().Items[0].Text;
            for (var i = 0; i < 100 && !Status().Contains("Markiert"); i++, Thread.Sleep(50))
            {
                Forms.Application.DoEvents();
                ui.Run();
            }
            Assert.Contains($"{rows} object(s)   | Elemente: {rows}   | Markiert: {rows}", Status());
            Assert.Equal(rows, list.SelectedObjects.Count);
        }
        finally
        {
            main?.Close();
            app.Dispose();
            DevExpress.XtraEditors.XtraMessageBox.Answer = null;
            Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }
}
