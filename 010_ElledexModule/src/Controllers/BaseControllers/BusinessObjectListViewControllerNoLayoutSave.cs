/*
 * The list-view counterpart of the detail-view variant: it cancels `View.ModelSaving` unless
 * `SaveLayoutController.IsSaving` is true. The handler is attached after the view's controls are
 * created and detached in `OnDeactivated`.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.ComponentModel;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class BusinessObjectListViewControllerNoLayoutSave<TObjectType> : BusinessObjectListViewController<TObjectType> where TObjectType : class
{
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        // This null guard pairs with the one in `OnDeactivated`, so subscribing and unsubscribing
        // both tolerate a missing view.
        if (View == null)
        {
            return;
        }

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

            // Returning early when `IsSaving` is true lets an explicit layout save go through, and
            // every other save is cancelled here.
            e.Cancel = true;
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("");
        }
    }
}
