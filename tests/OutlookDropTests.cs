/*
 * Drives the drop of an Outlook mail onto a task list's grid from end to end. The fixture builds
 * one application with a grid list editor, a formless view strategy and a main window. The test
 * shows the grid on a real form, selects a new mail in Outlook's inbox and raises the grid's
 * drag-over and drop handlers by reflection. Work the drop posts back runs when the polling loop
 * drains a test synchronization context and the WinForms queue, while a timer answers each modal
 * message box with Yes. Counts of task entries read from the database show which task got each
 * mail.
 */
using System;
using System.Linq;
using System.Reflection;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.Editors;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers;
using NetOffice.OutlookApi.Enums;
using Xunit;
using Forms = System.Windows.Forms;
using OlApp = NetOffice.OutlookApi.Application;
using OlMail = NetOffice.OutlookApi.MailItem;
using TaskObject = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

/// <summary>The application as Program.Main builds it, task lists as the grid, views shown without forms.</summary>
public sealed class OutlookDropFixture : IDisposable
{
    /// <summary>
    /// One application is shared by every test of the class, so its data and document root last
    /// until Dispose.
    /// </summary>
    public XafApplication App { get; } = ElledexStart.Start("OutlookDropTests");
    public string Root { get; }

    public OutlookDropFixture()
    {
        // The document root is made for this application, and Dispose deletes it together with
        // every file the tests leave in it.
        Root = ElledexStart.AddDocumentRoot(App, "outlookdrop");
        ((IModelListView)App.FindModelView("Task_ListView")).EditorType = typeof(GridListEditor);
        // Views the application shows open as windows without forms; the test later takes the last
        // of these windows to reach the open task.
        App.ShowViewStrategy = new FormlessShowViewStrategy(App);
        // A main window with one of the main-window controllers (the drop looks for the open task windows through it).
        App.CreateWindow(TemplateContext.ApplicationWindow, new Controller[] { App.CreateController<ResetDockPanelsController>() }, false, true);
    }

    public void Dispose()
    {
        App.MainWindow.Close();
        App.Dispose();
        System.IO.Directory.Delete(Root, true);
    }
}

public class OutlookDropTests : IClassFixture<OutlookDropFixture>
{
    readonly XafApplication app;
    public OutlookDropTests(OutlookDropFixture fixture) => app = fixture.App;

    /// <summary>
    /// Makes the mail the only selection of the active explorer, because the drag data built in
    /// Drop carries an empty stream and no mail of its own.
    /// </summary>
    static OlMail InInbox(string subject, string body)
    {
        var ol = new OlApp();
        var mail = (OlMail)ol.CreateItem(OlItemType.olMailItem);
        (mail.Subject, mail.Body, mail.SenderEmailAddress, mail.To) = (subject, body, "kunde@example.org", "service@example.org");
        mail.Move(ol.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox));
        ol.ActiveExplorer().ClearSelection();
        ol.ActiveExplorer().Selection.Add(mail);
        return mail;
    }

    /// <summary>
    /// Reads through a fresh object space, so each call counts the entries the drop has committed
    /// by then.
    /// </summary>
    int Entries(Guid task) => app.CreateObjectSpace(typeof(TaskEntry)).GetObjects<TaskEntry>(CriteriaOperator.Parse("Task.Oid = ?", task)).Count;

    [Fact]
    public void OutlookMailDroppedOnATaskRowIsFiledInTheTaskOfItsVorgangIdAndFlaggedOrWithShiftDeleted()
    {
        Guid row, named;
        string namedId;
        // Two committed tasks: the row the mail is dropped on and the one whose VorgangID the mail
        // body names; OITaskID is read after the commit.
        using (var os = app.CreateObjectSpace(typeof(TaskObject)))
        {
            var (a, b) = (os.CreateObject<TaskObject>(), os.CreateObject<TaskObject>());
            (a.Subject, b.Subject) = ("Zeile", "Genannt");
            os.CommitChanges();
            (row, named, namedId) = (a.Oid, b.Oid, b.OITaskID);
        }
        // The UI thread's context (the test thread's queue): what the window and the drop start posts there.
        var ui = new TestThreadContext();
        // The previous context is kept so the finally block can put it back.
        var context = System.Threading.SynchronizationContext.Current;
        System.Threading.SynchronizationContext.SetSynchronizationContext(ui);
        // Mono's controls would put their WinForms context in its place (posts to the thread of the process's first control).
        Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        var window = app.CreateWindow(TemplateContext.View, null, true, false);
        var form = new Forms.Form { Width = 900, Height = 400 };
        // The timer plays the user; it only ticks while messages are pumped, which the polling
        // loop in Drop does.
        var user = new Forms.Timer { Interval = 50 };
        Window opened = null;
        try
        {
            var list = app.CreateListView(app.CreateObjectSpace(typeof(TaskObject)), typeof(TaskObject), true);
            window.SetView(list);
            list.CreateControls();
            var grid = ((GridListEditor)list.Editor).Grid;
            grid.Dock = Forms.DockStyle.Fill;
            form.Controls.Add(grid);
            form.Show();
            Forms.Application.DoEvents();
            var rows = grid.DataGridView;
            // The cell rectangle of the first column in the grid row bound to the row task, found
            // by Oid rather than by position.
            var cell = rows.GetCellDisplayRectangle(0, rows.Rows.Cast<Forms.DataGridViewRow>().Single(r => ((TaskObject)r.DataBoundItem).Oid == row).Index, false);
            // "Ja" to the question whether the mail goes to the task its VorgangID names.
            var questions = 0;
            // Each tick looks for an open modal form whose type name contains MessageBox, counts
            // it as one question and closes it with Yes; with no such form the tick does nothing.
            user.Tick += (_, _) =>
            {
                var box = Forms.Application.OpenForms.Cast<Forms.Form>().FirstOrDefault(x => x.Modal && x.GetType().Name.Contains("MessageBox"));
                if (box == null) return;
                questions++;
                box.DialogResult = Forms.DialogResult.Yes;
            };
            user.Start();

            // The same DragEventArgs goes first to OnDragOver and then to OnDragDrop, so any
            // effect set during the drag-over is still on it at the drop. The loop then pumps
            // WinForms messages and runs what was posted to ui, up to 300 times with 50 ms pauses
            // (about 15 seconds), before asserting done.
            void Drop(int keyState, Func<bool> done)
            {
                // Outlook's drag of the selected mail over the row's first cell (the cursor there), then the drop.
                Forms.Cursor.Position = rows.PointToScreen(new System.Drawing.Point(cell.X + 5, cell.Y + cell.Height / 2));
                var e = new Forms.DragEventArgs(new Forms.DataObject("RenPrivateMessages", new System.IO.MemoryStream()), keyState,
                    Forms.Cursor.Position.X, Forms.Cursor.Position.Y, Forms.DragDropEffects.Copy | Forms.DragDropEffects.Move, Forms.DragDropEffects.None);
                foreach (var raise in new[] { "OnDragOver", "OnDragDrop" })
                    typeof(Forms.Control).GetMethod(raise, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(rows, new object[] { e });
                for (var i = 0; i < 300 && !done(); i++, System.Threading.Thread.Sleep(50))
                {
                    Forms.Application.DoEvents();
                    ui.Run();
                }
                Assert.True(done(), "timed out");
            }

            var inbox = new OlApp().Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            var answer = InInbox("AW: Anfrage", $"Danke für die Antwort.\r\n<VorgangID:{namedId}>");
            Drop(0, () => answer.FlagStatus == OlFlagStatus.olFlagComplete);
            // Key state 0 means no modifier. The tuple (1, 1, 0) means one question was answered,
            // the named task got the entry and the row it was dropped on got none; the mail stays
            // in the inbox.
            Assert.Equal((1, 1, 0), (questions, Entries(named), Entries(row)));
            Assert.Contains(answer, inbox.Items);

            // Shift (move, allowed by the drag): the same filing, then the mail is deleted in Outlook.
            var plain = InInbox("Neue Anfrage", "Bitte um Rückruf.");
            // Key state 4 is the Shift bit. A body with no VorgangID raises no question, so the
            // count stays at 1 and the entry goes to the row itself.
            Drop(4, () => !inbox.Items.Contains(plain));
            Assert.Equal((1, 1), (questions, Entries(row)));

            // With the named task open in a window, the drop is filed there (that window's task).
            var open = app.CreateObjectSpace(typeof(TaskObject));
            // The named task's detail view is shown through the formless strategy, and its last
            // window is kept so the finally block can close it.
            app.ShowViewStrategy.ShowView(new ShowViewParameters(app.CreateDetailView(open, open.GetObjectByKey<TaskObject>(named))), new ShowViewSource(null, null));
            opened = ((FormlessShowViewStrategy)app.ShowViewStrategy).Windows.Last();
            var again = InInbox("AW: AW: Anfrage", $"Noch eine Frage.\r\n<VorgangID:{namedId}>");
            Drop(0, () => again.FlagStatus == OlFlagStatus.olFlagComplete);
            // The second mail naming the same task is answered Yes again, which gives two
            // questions and two entries on the named task.
            Assert.Equal((2, 2), (questions, Entries(named)));
        }
        finally
        {
            // The timer is stopped before the windows close; the saved synchronization context and
            // WinForms auto-install are restored so later code on this thread runs as before.
            user.Dispose();
            opened?.Close();
            window.Close();
            form.Dispose();
            System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
        }
    }
}
