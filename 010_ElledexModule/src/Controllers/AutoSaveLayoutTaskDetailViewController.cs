/*
 * Applies the auto-save rule to root detail views of tasks. Layout changes are saved only when
 * ActivateNestedListViewsAutoSaveModel is set in the user's common settings, or while
 * SaveLayoutController.IsSaving is set. The ModelSaving handler lives from control creation until
 * deactivation.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Model;
using System;
using System.ComponentModel;

namespace Elledex.Module.Controllers;
public class AutoSaveLayoutTaskDetailViewController : ViewController
{
    #region Constructors

    public AutoSaveLayoutTaskDetailViewController()
    {
        TargetViewNesting = Nesting.Root;
        TargetViewType = ViewType.DetailView;
        // Limits the controller to Task detail views, so other detail views are not touched by it.
        TargetObjectType = typeof(Task);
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
        View?.ModelSaving -= View_ModelSaving;
        base.OnDeactivated();
    }

    private void View_ModelSaving(object sender, CancelEventArgs e)
    {
        try
        {
            if (SaveLayoutController.IsSaving) return;

            e.Cancel = !Application.GetUserSettings().Common.ActivateNestedListViewsAutoSaveModel;
        }
        catch (Exception ex)
        {
            // Settings read errors are shown and rethrown as a user-friendly error.
            ex.ShowAndThrowUserFriendlyException();
        }
    }

    #endregion

}
