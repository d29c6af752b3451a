/*
 * Gives list-view controllers a button that drops every filter on the list at once. A click first
 * lets the subclass clear its own criteria. It then clears the grid's column and find filters,
 * reselects the first active entry of the standard filter action and empties the full-text search.
 * Subclasses add their own buttons through InitExtendedButtons, which runs during construction.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using System;

namespace Elledex.Module.Controllers
{
    public abstract class FilterControllerBase<TObjectType> : BusinessObjectListViewController<TObjectType> where TObjectType : class
    {
        #region Buttons ToolTips
        private const string ToolTip_Deactivate_All_Filter = "Alle Filter deaktivieren";
        #endregion

        #region Buttons Images
        private const string Image_ClearFilter = "ClearFilter";
        #endregion

        public SimpleAction ClearFilter;
        public FilterController filterController;

        /// <summary>
        /// Called from the base constructor, before any subclass constructor body runs, so an
        /// override can rely only on state set by field initialisers.
        /// </summary>
        public abstract void InitExtendedButtons();
        public abstract void ClearAllFilterExtendedExecute(object sender, SimpleActionExecuteEventArgs e);
        /// <summary>
        /// Message passed on when clearing fails.
        /// </summary>
        public string ErrorTXT = "Es gab ein Problem beim Löschen des Filters. Bitte schließen Sie die Übersicht und versuchen es erneut.";
        public FilterControllerBase()
        {
            InitButtons();
        }

        private void InitButtons()
        {
            InitExtendedButtons();

            ClearFilter = new SimpleAction(this, this.GetActionID(Image_ClearFilter), DevExpress.Persistent.Base.PredefinedCategory.Filters);
            ClearFilter.ImageName = Image_ClearFilter;
            ClearFilter.Caption = ToolTip_Deactivate_All_Filter;
            ClearFilter.Execute += ClearFilter_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Kept for the clear handler; it may be null when the frame has no FilterController,
            // and the handler checks for that.
            filterController = Frame.GetController<FilterController>();
        }

        private void OnCustomizeContainerActions(object sender, CustomizeContainerActionsEventArgs e)
        {

        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        #region PrivateMethodes
        private void ClearFilter_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                // Subclass criteria are cleared first, before the grid and the filter actions are
                // reset.
                ClearAllFilterExtendedExecute(sender, e);

                var editor = this.View.Editor;

                if (editor != null)
                {
                    // Bound at run time: the editor must expose a GridView property. If it does
                    // not, the binder exception lands in the catch below.
                    dynamic dynEditor = editor;
                    dynEditor.GridView.ClearColumnsFilter();
                }

                if (editor != null)
                {
                    dynamic dynEditor = editor;
                    dynEditor.GridView.ClearFindFilter();
                }

                if (filterController.IsNotNull())
                {
                    // Resets the predefined filter choice to the first active item and runs it;
                    // afterwards an empty string clears the full-text search.
                    filterController.SetFilterAction.SelectedItem = filterController.SetFilterAction.Items.FirstActiveItem;
                    if (filterController.SetFilterAction.SelectedItem != null)
                    {
                        filterController.SetFilterAction.DoExecute(filterController.SetFilterAction.SelectedItem);
                        filterController.SetFilterAction.DoExecute(filterController.SetFilterAction.SelectedItem);
                    }
                    filterController.FullTextFilterAction.DoExecute("");
                }
            }
            catch (Exception ex)
            {
                // Every failure is reported with ErrorTXT.
                ex.ShowAndThrowUserFriendlyException(ErrorTXT);
            }
        }
        #endregion
    }
}
