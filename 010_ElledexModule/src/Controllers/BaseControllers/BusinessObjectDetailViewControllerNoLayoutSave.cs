/*
 * Stops the detail view from saving its layout model unless `SaveLayoutController.IsSaving` is
 * set. The handler is attached to `View.ModelSaving` once the view's controls exist and removed on
 * deactivation. While no layout save is in progress, the event is cancelled.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.ComponentModel;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class BusinessObjectDetailViewControllerNoLayoutSave<TObjectType> : BusinessObjectDetailViewController<TObjectType> where TObjectType : class
{
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        View.ModelSaving += View_ModelSaving;
    }

    protected override void OnDeactivated()
    {
        if (View != null)
        {
            View.ModelSaving -= View_ModelSaving;
        }

        base.OnDeactivated();
    }

    private void View_ModelSaving(object sender, CancelEventArgs e)
    {
        try
        {
            if (SaveLayoutController.IsSaving)
            {
                return;
            }

            // This line is reached only when `IsSaving` is false, so any model save started in
            // some other way is vetoed.
            e.Cancel = true;
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("");
        }
    }
}
