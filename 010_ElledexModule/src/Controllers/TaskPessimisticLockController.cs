/*
 * Keeps a pessimistic lock on the task shown in a detail view. Each time the current object
 * changes, it shows a warning toast when other users hold the task. It then releases the lock of a
 * previously shown, different task and locks the new one, recording it in _lockedTask.
 * Deactivation releases the lock of the task that is current at that moment. Lock errors are
 * saved, not thrown, because the handlers are async void.
 */
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Model;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using System;

namespace Elledex.Module.Controllers;

public class TaskPessimisticLockController : BusinessObjectDetailViewController<Task>
{
    /// <summary>
    /// Cache of the other lock holders' names, refreshed on each current-object change or by a
    /// forced call to GetLockerHolderNamesExceptHolder.
    /// </summary>
    private string _lockerNames;
    private Task _lockedTask;
    public TaskPessimisticLockController() : base()
    {
    }
    protected override void OnActivated()
    {
        base.OnActivated();
        this.ObjectSpace.Committed += ObjectSpace_Committed;
    }
    /// <summary>
    /// The method is async void, so errors are only saved; base.OnDeactivated runs before the unlock
    /// is awaited.
    /// </summary>
    protected override async void OnDeactivated()
    {
        try
        {
            this.ObjectSpace.Committed -= ObjectSpace_Committed;
            // The task and data layer are read before base.OnDeactivated, so the awaited unlock
            // does not rely on controller state after deactivation.
            var currentTask = this.CurrentObject;
            var dataLayer = ((XPObjectSpace)this.ObjectSpace).Session.DataLayer;
            base.OnDeactivated();
            await currentTask.Unlock(dataLayer);
        }
        catch (Exception exc)
        {
            exc.Save();
        }
    }

    protected override async void OnCurrentObjectChanged(DetailView view, CurrentObjectChangedEventArgs<Task> args)
    {
        try
        {
            base.OnCurrentObjectChanged(view, args);
            _lockerNames = args.CurrentObject.GetLockerHolderNamesExceptHolder(this.Application.CurrentUser);
            if (_lockerNames.IsNotEmptyOrWhiteSpace())
            {
                this.Application.ShowToastMsg("Vorgang: " + Environment.NewLine.Repeat(1) + this.CurrentObject.Subject,
                    DevExpress.ExpressApp.InformationType.Warning,
                    "Vorgang aktuell geöffnet von:" + Environment.NewLine + _lockerNames);
            }
            // Switching to a different task releases the old lock first; for the same task, only
            // the lock call is repeated.
            if (_lockedTask != null && _lockedTask != this.CurrentObject)
            {
                await _lockedTask.Unlock(((XPObjectSpace)this.ObjectSpace).Session.DataLayer);
            }
            await this.CurrentObject.Lock(((XPObjectSpace)this.ObjectSpace).Session.DataLayer);
            _lockedTask = this.CurrentObject;
        }
        catch (Exception exc)
        {
            exc.Save();
        }
    }

    private void ObjectSpace_Committed(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// With false, the names cached at the last current-object change are returned; with true they
    /// are recomputed, giving null when there is no current object.
    /// </summary>
    public string GetLockerHolderNamesExceptHolder(bool forceUpdateLockerHolderNames)
    {
        if (forceUpdateLockerHolderNames == true)
        {
            _lockerNames = this.CurrentObject?.GetLockerHolderNamesExceptHolder(this.Application.CurrentUser);
        }
        return this._lockerNames;
    }
}
