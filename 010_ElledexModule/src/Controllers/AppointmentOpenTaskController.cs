/*
 * Adds an action to root appointment views that opens the task linked to the current appointment.
 * It passes the Task and the action's event arguments to the CreateDetailView extension so that
 * extension can show the view. The lifecycle overrides only call their base methods.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using System;

namespace Elledex.Module.Controllers;

public class AppointmentOpenTaskController : BusinessObjectViewController<Appointment>
{
    #region Members

    private SimpleAction OpenTask;

    #endregion

    #region Constructors

    public AppointmentOpenTaskController()
    {
        // Limited to root views, so the action does not appear in nested appointment lists.
        TargetViewNesting = Nesting.Root;

        OpenTask = new SimpleAction(this, GetType().Name + ".OpenTask", PredefinedCategory.Edit)
        {
            Caption = "Vorgang öffnen",
            ImageName = Icons.Task
        };

        OpenTask.Execute += OpenContact_Execute;
    }

    #endregion

    #region Events

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    #endregion

    #region Action Handlers 

    private void OpenContact_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // CurrentObject is the appointment the view currently shows; its Task is handed over as
        // stored.
        this.Application.CreateDetailView(CurrentObject.Task, e);
    }

    #endregion

}
