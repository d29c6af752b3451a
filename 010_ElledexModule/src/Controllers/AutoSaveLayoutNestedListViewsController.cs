/*
 * Controls automatic layout saving for nested list views, with the flag read the opposite way from
 * root lists: saving is cancelled unless the user setting ActivateNestedListViewsAutoSaveModel is
 * true. SaveLayoutController.IsSaving bypasses the check. The handler lives from control creation
 * until deactivation.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.Model;
using System;
using System.ComponentModel;

namespace Elledex.Module.Controllers;

public class AutoSaveLayoutNestedListViewsController : ViewController
{
    #region Constructors
    public AutoSaveLayoutNestedListViewsController()
    {
        TargetViewNesting = Nesting.Nested;
        TargetViewType = ViewType.ListView;
    }

    #endregion

    #region Events

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        View.ModelSaving += View_ModelSaving;
    }

    protected override void OnDeactivated()
    {
        // The null-conditional operator keeps deactivation working when no view is assigned.
        View?.ModelSaving -= View_ModelSaving;
        base.OnDeactivated();
    }
    private void View_ModelSaving(object sender, CancelEventArgs e)
    {
        try
        {
            if (SaveLayoutController.IsSaving) return;

            // The negation means a missing or false setting cancels the save.
            e.Cancel = !Application.GetUserSettings().Common.ActivateNestedListViewsAutoSaveModel;
        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException();
        }
    }

    #endregion
}
