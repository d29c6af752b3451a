using DevExpress.ExpressApp;

namespace Elledex.Module.Win.Controllers;

public class TaskCallController : Elledex.Module.Win.Controllers.BaseControllers.CallControllerBaseWin<DevExpress.ExpressApp.DetailView, Elledex.Module.BusinessObjects.Task>
{
    public TaskCallController()
    {
    }

    protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.DetailView view, Module.Controllers.BaseControllers.CurrentObjectChangedEventArgs<Elledex.Module.BusinessObjects.Task> args)
    {
        base.OnCurrentObjectChanged(view, args);
        // Builds dial buttons from the task's contact; with no task or no contact, null is passed.
        CreateButtonsFromContact(CurrentObject?.Contact);
    }
}
