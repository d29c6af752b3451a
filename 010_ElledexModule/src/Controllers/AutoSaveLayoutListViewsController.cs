/*
 * Controls whether root list views save their layout changes to the model automatically. The
 * handler is attached once the view's controls exist and is detached on deactivation. On each
 * ModelSaving it lets the save through while SaveLayoutController.IsSaving is set. Otherwise it
 * cancels the save when the user setting DeactivateListViewsAutoSaveModel is true.
 */
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.Model;
using System;
using System.ComponentModel;

namespace Elledex.Module.Controllers
{
    public class AutoSaveLayoutListViewsController : ViewController
    {
        #region Constructors

        public AutoSaveLayoutListViewsController()
        {
            TargetViewType = ViewType.ListView;
            TargetViewNesting = Nesting.Root;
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

                e.Cancel = Application.GetUserSettings().Common.DeactivateListViewsAutoSaveModel;
            }
            catch (Exception ex)
            {
                // A failure while reading the settings is shown and rethrown as a user-friendly
                // error.
                ex.ShowAndThrowUserFriendlyException();
            }
        }


        #endregion

    }
}
