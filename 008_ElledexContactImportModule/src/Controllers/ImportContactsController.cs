using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Timers;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Timer = System.Timers.Timer;

namespace Elledex.ContactImport.Module.Controllers;

public class ImportContactsController : BusinessObjectListViewController<Contact>
{
    public SimpleAction ImportContactsAction;
    private Timer timer;

    public ImportContactsController()
    {
        ImportContactsAction = new SimpleAction(this, "Kontakte importieren", PredefinedCategory.Edit)
        {
            ImageName = "ContactImport"
        };
        ImportContactsAction.Execute += ImportContactsAction_Execute;
        TargetViewNesting = Nesting.Root;
    }

    private async void ImportContactsAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // The action is disabled while the import runs, which also makes the timer skip its run.
        // It is enabled again when the import ends, also when it fails.
        ImportContactsAction.Enabled.SetItemValue("Enabled", false);
        var importer = new ContactImporter();
        // The import runs on a worker thread with its own sessions, sharing only the data layer of
        // the view's object space.
        try
        {
            await Task.Run(() => { importer.StartImport(((XPObjectSpace)ObjectSpace).Session.DataLayer); });
        }
        finally
        {
            ImportContactsAction.Enabled.SetItemValue("Enabled", true);
        }
    }

    protected override void OnActivated()
    {
        base.OnActivated();

        // Every activation creates a new timer with an interval of one hour. Deactivation stops it
        // but does not dispose it.
        timer = new Timer
        {
            Interval = 3600000 //1h
        };
        timer.Start();
        timer.Elapsed += Timer_Elapsed;
    }

    protected override void OnDeactivated()
    {
        timer.Stop();
        base.OnDeactivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // The timer elapses on a thread-pool thread; the action and the view's object space are
        // used on the UI thread. Exceptions in starting the import are swallowed.
        RunInUIThread(() =>
        {
            try
            {
                var controller = Frame.GetController<ImportContactsController>();
                // The timer triggers the import only while the action is both enabled and active, so
                // it never starts a second run alongside one already in progress.
                if (controller?.ImportContactsAction is { Enabled.ResultValue: true, Active.ResultValue: true })

                {
                    controller.ImportContactsAction.DoExecute();
                }
            }
            catch
            {
            }
        });
    }
}
