/*
 * Makes sure a saved EmailDraftDocument that has a Task also appears among that task's entries.
 * Once the detail view's controls exist, the controller listens to ObjectSpace.Committed and hides
 * Save and New. On each commit it checks the task's entries in a fresh object space. If no entry
 * refers to this draft, it adds a TaskEntry, either through an open detail window of the task or
 * directly.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class TaskEmailDraftDocumentDetailViewControllerWin : BusinessObjectDetailViewController<EmailDraftDocument>
{
    public TaskEmailDraftDocumentDetailViewControllerWin()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        this.ObjectSpace.Committed += this.ObjectSpace_Committed;
        var mods = base.Frame.GetController<ModificationsController>();
        // Setting this Active key to false hides Save and New in this view.
        mods?.SaveAndNewAction.Active.SetItemValue("TaskEmailDraftDocumentDetailViewControllerWin.Disabled", false);
    }

    void ObjectSpace_Committed(object sender, EventArgs e)
    {
        try
        {
            if (base.CurrentObject.Task == null)
            {
                return;
            }

            var os = base.Application.CreateObjectSpace(typeof(EmailDraftDocument));
            var task = os.GetObject(base.CurrentObject.Task);

            // Because of this check, saving the same draft again adds its entry only once.
            if (!task.Entries.Any(x => x.EmailDraftDocument.IsNotNull() && x.EmailDraftDocument.Oid == base.CurrentObject.Oid))
            {
                // The key is copied so the UI-thread callback can load the draft by key into the
                // window's object space osNew.
                var oidedd = base.CurrentObject.Oid;

                var firstWindow = base.FrameMain.GetController<MainWinWindowController>()?.Windows
                    .FirstOrDefaultWindowDetailViewFromTaskID(task.Oid);
                if (firstWindow.IsNotNull())
                {
                    // TaskWindowAddBefore yields the open window's object space, its task and two
                    // row indexes, which are passed back to TaskWindowAddAfter after the commit.
                    base.RunInUIThread(() =>
                    {
                        Elledex.Extensions.MiscellaneousExtensionsWin.TaskWindowAddBefore(
                            firstWindow,
                            out var osNew,
                            out var taskNew,
                            out var topRowIndex,
                            out var dataSourceRowIndex);

                        var te = osNew.CreateObject<TaskEntry>();
                        te.EmailDraftDocument = osNew.GetObjectByKey<EmailDraftDocument>(oidedd);

                        taskNew.Entries.Add(te);
                        osNew.CommitChanges();

                        Elledex.Extensions.MiscellaneousExtensionsWin.TaskWindowAddAfter(
                            firstWindow,
                            topRowIndex,
                            dataSourceRowIndex);
                    });
                }
                else
                {
                    var newte = os.CreateObject<TaskEntry>();
                    newte.EmailDraftDocument = os.GetObject(base.CurrentObject);
                    task.Entries.Add(newte);
                    os.CommitChanges();
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
    }
}
