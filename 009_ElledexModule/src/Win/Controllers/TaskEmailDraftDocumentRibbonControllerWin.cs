/*
 * Gives the Task detail view its own "Entwurfs-E-Mail erstellen" button, which forwards to the
 * draft action of the nested task entries list.
 */
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Controllers;

public class TaskEmailDraftDocumentRibbonControllerWin : BusinessObjectDetailViewController<Task>
{
    SimpleAction CreateEmailDraft;

    public TaskEmailDraftDocumentRibbonControllerWin()
        : base()
    {
        this.CreateEmailDraft = new SimpleAction(
            this,
            this.GetActionID(nameof(TaskEmailDraftDocumentControllerWin.CreateEmailDraft)),
            PredefinedCategory.View)
        {
            Caption = "Entwurfs-E-Mail erstellen",
            ImageName = "Glyph_Mail",
            SelectionDependencyType = SelectionDependencyType.Independent

        };
        this.CreateEmailDraft.Execute += this.CreateEmailDraft_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }
    protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.DetailView view, CurrentObjectChangedEventArgs<Task> args)
    {
        base.OnCurrentObjectChanged(view, args);
    }

    void CreateEmailDraft_Execute(System.Object sender, DevExpress.ExpressApp.Actions.SimpleActionExecuteEventArgs e)
    {
        try
        {
            // Takes the view of this frame's window, cast to WinWindow, as the task detail view
            // that holds the entries editor.
            var taskView = (this.Frame.GetController<DevExpress.ExpressApp.WindowController>().Window as DevExpress.ExpressApp.Win.WinWindow).View;

            var taskEntries = Elledex.Extensions.XafViewExtensions.GetTaskEntriesListPropertyEditorFromDetailView(taskView);

            // Runs the nested list's action as if it were clicked there. If the editor or the
            // controller is missing, the null-conditionals make the click do nothing.
            taskEntries?.Frame.GetController<TaskEmailDraftDocumentControllerWin>()?.CreateEmailDraft.DoExecute();
        }
        catch (Exception ex)
        {
            // Exceptions go to the Save extension and are not rethrown.
            ex.Save("", false, false);
        }
    }
}
