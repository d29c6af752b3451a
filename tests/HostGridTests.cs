using System;
using System.Linq;
using System.Threading;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraGrid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Xunit;
using Forms = System.Windows.Forms;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Tests;

public class HostGridTests
{
    /// <summary>The program's main window, shown, on the data <paramref name="data"/> commits (task lists in the grid).
    /// The throttled grid events and the views' posts go to the UI thread's context (the test thread's queue
    /// <paramref name="test"/> gets); Mono's controls would put their WinForms context in its place.</summary>
    static void InMainWindow(string db, Action<IObjectSpace> data, Action<WinApplication, XafWindowForm, TestThreadContext> test)
    {
        var app = ElledexStart.Start(db);
        ((DevExpress.ExpressApp.Model.IModelListView)app.FindModelView("Task_ListView")).EditorType = typeof(GridListEditor);
        using (var os = app.CreateObjectSpace(typeof(Task)))
        {
            data(os);
            os.CommitChanges();
        }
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
            main.Show();
            test(app, main, ui);
        }
        finally
        {
            foreach (var window in ((WinShowViewStrategyBase)app.ShowViewStrategy).Windows.Where(w => !w.IsMain).ToList()) window.Close();
            main?.Close();
            app.Dispose();
            DevExpress.XtraEditors.XtraMessageBox.Answer = null;
            Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    static ListView Navigate(XafWindowForm main, string id)
    {
        main.Window.GetController<ShowNavigationItemController>().ShowNavigationItemAction
            .DoExecute(new ChoiceActionItem(id, id, new ViewShortcut(id, null)));
        return (ListView)main.Window.View;
    }

    static Task NewTask(IObjectSpace os, string subject, Contact contact = null)
    {
        var task = os.CreateObject<Task>();
        task.Subject = subject;
        task.Contact = contact;
        return task;
    }

    /// <summary>The main window as the host builds it: a grid list view shows the GridListEditor's grid, whose selected
    /// rows are the view's selection, and the status line shows the product's row counts (UpdateWindowStatusMessagesController).</summary>
    [Fact]
    public void GridListViewShowsTheEditorsGridAndTheProductsRowCountsInTheStatusLine()
    {
        InMainWindow("HostGridTests", os =>
        {
            os.CreateObject<Contact>().LastName = "Grid-A";
            os.CreateObject<Contact>().LastName = "Grid-B";
        }, (app, main, ui) =>
        {
            var list = Navigate(main, "Contact_ListView");
            var grid = Assert.IsType<GridControl>(list.Control);
            Assert.Same(((GridListEditor)list.Editor).Grid, grid);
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
        });
    }

    /// <summary>Five tasks in the grid: the status line follows the rows the user marks and the grid's filter.</summary>
    [Fact]
    public void StatusLineCountsFollowMarkedRowsAndTheGridsFilter()
    {
        InMainWindow("HostGridStatus", os =>
        {
            foreach (var s in new[] { "Eins", "Zwei", "Drei", "Vier", "Fünf" }) NewTask(os, "Status " + s);
        }, (app, main, ui) =>
        {
            var list = Navigate(main, "Task_ListView");
            var rows = ((GridControl)list.Control).DataGridView;
            void Shows(string counts) => ElledexStart.WaitFor(() => main.Controls.OfType<Forms.StatusStrip>().Single().Items[0].Text.EndsWith(counts),
                pump: () => { Forms.Application.DoEvents(); ui.Run(); });
            Shows("| Elemente: 5");
            rows.ClearSelection();
            for (var i = 0; i < 3; i++) rows.Rows[i].Selected = true;
            Shows("| Elemente: 5   | Markiert: 3");
            rows.SelectAll();
            Shows("| Elemente: 5   | Markiert: 5");
            ((GridListEditor)list.Editor).GridView.ActiveFilterCriteria = CriteriaOperator.Parse("[Subject] In ('Status Zwei', 'Status Vier')");
            Shows("| Elemente: 5   | Gefiltert: 2");
            Assert.Equal(new[] { "Status Vier", "Status Zwei" }, rows.Rows.Cast<Forms.DataGridViewRow>().Select(r => ((Task)r.DataBoundItem).Subject).OrderBy(x => x));
        });
    }

    /// <summary>The dock panels of the contact list, the task list and a task's detail view, as the user clicks rows: the
    /// contact's tasks ("Vorgänge"), the selected task's entries ("Lesebereich") and its follow-ups ("Folgevorgänge").</summary>
    [Fact]
    public void DockPanelsOfContactAndTaskViewsShowTheSelectedRowsTasksEntriesAndFollowUps()
    {
        Guid followUp = Guid.Empty;
        InMainWindow("HostGridDock", os =>
        {
            var contact = os.CreateObject<Contact>();
            contact.LastName = "Dock";
            NewTask(os, "Angebot", contact);
            var request = NewTask(os, "Anfrage", contact);
            request.StapleID = "S-Dock";
            // The follow-up shares the staple ID (as the product's follow-up copies it).
            var next = NewTask(os, "Nachfrage", contact);
            next.StapleID = "S-Dock";
            followUp = next.Oid;
            var entry = os.CreateObject<TaskEntry>();
            entry.Task = request;
            entry.Subject = "Brief";
            entry.File = os.CreateObject<Document>();
            entry.File.FileName = "brief.pdf";
        }, (app, main, ui) =>
        {
            // The panels of the view the user works in (the panel views' Tag) and their rows.
            View view = null;
            View Panel(string text) => main.DockManager.Panels.Where(p => p.Text == text && p.Visibility != DockVisibility.Hidden && p.ControlContainer.Controls.Count > 0)
                .Select(p => ((IViewHolder)p.ControlContainer.Controls[0]).View).SingleOrDefault(v => v.Tag == view);
            void Shows(string text, params string[] rows) => ElledexStart.WaitFor(() => (Panel(text) as ListView)?.CollectionSource.List.Cast<object>()
                .Select(o => (o as Task)?.Subject ?? ((TaskEntry)o).Subject).OrderBy(x => x).SequenceEqual(rows) == true, pump: ui.Run);
            // A click on the row that shows the object: the grid takes the focus, its view raises the click.
            void Click(View list, Func<object, bool> row)
            {
                var grid = ((GridControl)list.Control).DataGridView;
                var cell = grid.GetCellDisplayRectangle(0, grid.Rows.Cast<Forms.DataGridViewRow>().Single(r => row(r.DataBoundItem)).Index, false);
                var e = new Forms.MouseEventArgs(Forms.MouseButtons.Left, 1, cell.X + 2, cell.Y + 2, 0);
                grid.Focus();
                foreach (var on in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
                    typeof(Forms.Control).GetMethod(on, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { e });
            }

            // Contact list: the contact's tasks; the task clicked in that panel gives the entries.
            Click(view = Navigate(main, "Contact_ListView"), o => ((Contact)o).LastName == "Dock");
            Shows("Vorgänge", "Anfrage", "Angebot", "Nachfrage");
            Click(Panel("Vorgänge"), o => (o as Task)?.Subject == "Anfrage");
            Shows("Lesebereich", "Brief");

            // Task list: the clicked task's contact tasks, follow-ups and entries.
            Click(view = Navigate(main, "Task_ListView"), o => (o as Task)?.Subject == "Anfrage");
            Shows("Vorgänge", "Anfrage", "Angebot", "Nachfrage");
            Shows("Folgevorgänge", "Anfrage", "Nachfrage");
            Shows("Lesebereich", "Brief");

            // The follow-up's detail view: its contact's tasks and the tasks of its staple.
            var os = app.CreateObjectSpace(typeof(Task));
            view = app.CreateDetailView(os, os.GetObjectByKey<Task>(followUp));
            app.ShowViewStrategy.ShowView(new ShowViewParameters(view) { TargetWindow = TargetWindow.NewWindow }, new ShowViewSource(main.Window, null));
            Shows("Vorgänge", "Anfrage", "Angebot", "Nachfrage");
            Shows("Folgevorgänge", "Anfrage", "Nachfrage");
        });
    }

    /// <summary>"Entwurfs-E-Mail erstellen" on an open task: the saved draft is filed as an entry of that task (shown in its
    /// entries), and "Entwurf editieren" on the entry opens the draft again with what was saved.</summary>
    [Fact]
    public void DraftSavedFromAnOpenTaskIsFiledIntoItsEntriesAndOpensAgainForEditing()
    {
        Guid taskOid = Guid.Empty;
        InMainWindow("HostGridDraft", os => taskOid = NewTask(os, "Entwurf offen").Oid, (app, main, ui) =>
        {
            ElledexStart.AddDocumentRoot(app, "draft");
            var os = app.CreateObjectSpace(typeof(Task));
            var taskView = app.CreateDetailView(os, os.GetObjectByKey<Task>(taskOid));
            app.ShowViewStrategy.ShowView(new ShowViewParameters(taskView) { TargetWindow = TargetWindow.NewWindow }, new ShowViewSource(main.Window, null));
            // The user accepts the e-mail options and reads the draft opened for editing (both modal), then closes it.
            string edited = null;
            using var user = new Forms.Timer { Interval = 100 };
            user.Tick += (_, _) =>
            {
                var form = Forms.Application.OpenForms.OfType<XafWindowForm>().FirstOrDefault(x => x.Modal);
                if (form?.Window.View?.CurrentObject is EmailDialogOptions) form.Window.GetController<DialogController>().AcceptAction.DoExecute();
                else if (form?.Window.View?.CurrentObject is EmailDraftDocument draft) { edited = draft.ToAddress + " | " + draft.Text; form.Close(); }
            };
            user.Start();
            var taskWindow = ((WinShowViewStrategyBase)app.ShowViewStrategy).Windows.Single(w => w.View == taskView);
            taskWindow.Controllers.Values.SelectMany(c => c.Actions).OfType<SimpleAction>().Single(a => a.Caption == "Entwurfs-E-Mail erstellen" && a.Active).DoExecute();
            var draftWindow = ((WinShowViewStrategyBase)app.ShowViewStrategy).Windows.Single(w => w.View?.CurrentObject is EmailDraftDocument);
            var draft = (EmailDraftDocument)draftWindow.View.CurrentObject;
            draft.ToAddress = "kunde@example.org";
            draft.Text = "Guten Tag, anbei der Entwurf.";
            draftWindow.GetController<ModificationsController>().SaveAction.DoExecute();

            var entries = taskView.GetTaskEntriesListPropertyEditorFromDetailView();
            var rows = ((GridControl)entries.ListView.Control).DataGridView;
            ElledexStart.WaitFor(() => rows.Rows.Count == 1, pump: ui.Run);
            Assert.Equal(draft.Oid, ((TaskEntry)rows.Rows[0].DataBoundItem).EmailDraftDocument.Oid);
            rows.Rows[0].Selected = true;
            entries.Frame.Controllers.Values.SelectMany(c => c.Actions).OfType<SimpleAction>().Single(a => a.Caption == "Entwurf editieren" && a.Active).DoExecute();
            Assert.Equal("kunde@example.org | Guten Tag, anbei der Entwurf.", edited);
        });
    }
}
