/*
 * Adds a two-state button that switches the list between showing only active items and showing all
 * items. Active items are defined by the subclass's AllActiveItems criteria string. The button's
 * ImageName doubles as the state: Image_Complete means the active-only criteria is in force under
 * "Filter1", and Image_Active means it has been lifted. Activation applies the active-only filter,
 * and completion of the standard filter action resets the button. Clearing all filters removes
 * every criteria entry except "ListViewCriteria" and then drives the toggle.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Elledex.Module.Controllers
{
    public abstract class FilterExtendedControllerBase<TObjectType> : FilterControllerBase<TObjectType> where TObjectType : class
    {
        #region Buttons ToolTips
        /// <summary>
        /// A blank caption keeps the button from switching into that state.
        /// </summary>
        public abstract string Caption_All_Items { get; }
        public abstract string Caption_Active_Items { get; }
        public abstract string ToolTip_All_Items { get; }
        public abstract string ToolTip_Active_Items { get; }
        #endregion

        #region PrivatConst
        internal const string Image_Complete = "FilterShowTaskStatusCompleted";
        private const string Image_Active = "State_Task_InProgress";
        private const string Image_Resubmission = "GroupByDate";
        /// <summary>
        /// Key in CollectionSource.Criteria that holds the active-only criteria, so it can be
        /// replaced without touching the other entries.
        /// </summary>
        private const string intFilterName = "Filter1";
        #endregion

        public SimpleAction SetFilterItemsActiveComplete;
        public abstract string AllActiveItems { get; }
        /// <summary>
        /// Property name used to remove matching operands from an AND-grouped "ListViewFilter" when
        /// all items are shown.
        /// </summary>
        public abstract string NameOfPropertyFromAllActiveItems { get; }

        public FilterExtendedControllerBase() : base()
        {
        }

        /// <summary>
        /// Overrides the base hook, so the toggle is created inside the base constructor, before
        /// ClearFilter.
        /// </summary>
        public override void InitExtendedButtons()
        {
            SetFilterItemsActiveComplete = new SimpleAction(this, this.GetActionID(nameof(SetFilterItemsActiveComplete)), DevExpress.Persistent.Base.PredefinedCategory.Filters);
            SetFilterItemsActiveComplete.ImageName = Image_Complete;
            SetFilterItemsActiveComplete.Execute += SetFilterAllItems_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();

            if (AllActiveItems.IsNotEmptyOrWhiteSpace())
            {
                // Each activation starts filtered to active items, which matches the Complete
                // state set below.
                View.CollectionSource.Criteria[intFilterName] = CriteriaOperator.Parse(AllActiveItems);
            }

            if (filterController != null)
            {
                // Unsubscribed again in OnDeactivated.
                filterController.SetFilterAction.ExecuteCompleted += SetFilterAction_ExecuteCompleted;
            }

            SetFilterItemsActiveCompleteToComplete();
        }

        private void SetFilterAction_ExecuteCompleted(object sender, ActionBaseEventArgs e)
        {
            // After a standard filter is chosen, an AND-grouped "ListViewFilter" puts the button
            // back into the Complete state; Filter1 itself is not changed here.
            if (View.CollectionSource.Criteria["ListViewFilter"] is GroupOperator gop &&
           gop.OperatorType == GroupOperatorType.And)
            { SetFilterItemsActiveCompleteToComplete(); }
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();

            // Reapplies the caption and tooltip for whichever state the image records.
            if (SetFilterItemsActiveComplete?.ImageName == Image_Active)
            {
                SetFilterItemsActiveCompleteToActive();
            }
            else
            {
                SetFilterItemsActiveCompleteToComplete();
            }
        }

        protected override void OnDeactivated()
        {
            if (filterController != null)
            {
                filterController.SetFilterAction.ExecuteCompleted -= SetFilterAction_ExecuteCompleted;
            }

            base.OnDeactivated();
        }


        public override void ClearAllFilterExtendedExecute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                // Keys are copied with ToArray because entries are removed inside the loop. A
                // failed removal is ignored and the loop continues.
                foreach (string name in View.CollectionSource.Criteria.Keys.Where(x => x.EqualsNone("ListViewCriteria")).ToArray())
                {
                    try { View.CollectionSource.Criteria.Remove(name); } catch { }
                }
                // Two toggles from the current state. From Active, the first call applies the
                // active filter and the second lifts it, ending on all items. From Complete, the
                // calls end on Complete with AllActiveItems re-applied under Filter1, which the
                // loop above removed.
                SetFilterAllItems_Execute(null, null);
                SetFilterAllItems_Execute(null, null);
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException(ErrorTXT);
            }
        }

        #region PrivateMethodes

        private void SetFilterAllItems_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                // Switching from Active to Complete needs a non-blank AllActiveItems. With it
                // blank and the button in the Active state, a click changes nothing.
                if (SetFilterItemsActiveComplete.ImageName == Image_Active && AllActiveItems.IsNotEmptyOrWhiteSpace())
                {
                    SetFilterItemsActiveCompleteToComplete();
                    View.CollectionSource.Criteria[intFilterName] = CriteriaOperator.Parse(AllActiveItems);
                }
                else if (SetFilterItemsActiveComplete.ImageName == Image_Complete)
                {
                    SetFilterItemsActiveCompleteToActive();
                    // Replaces the active-only criteria with one parsed from an empty string.
                    View.CollectionSource.Criteria[intFilterName] = CriteriaOperator.Parse("");

                    if (View.CollectionSource.Criteria["ListViewFilter"] is GroupOperator gop &&
                        gop.OperatorType == GroupOperatorType.And)
                    {
                        if (NameOfPropertyFromAllActiveItems.IsNotEmptyOrWhiteSpace())
                        {
                            // Removes the operands whose text ContainsEquivalenceTo the property
                            // name. The group is then assigned back, so the collection source
                            // picks up the change.
                            gop.Operands.RemoveWhere(x => x.ToString().ContainsEquivalenceTo(NameOfPropertyFromAllActiveItems));
                            View.CollectionSource.Criteria["ListViewFilter"] = gop;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException(ErrorTXT);
            }
        }

        private void SetFilterItemsActiveCompleteToActive()
        {
            // Does nothing when the caption is blank or the button was never created.
            if (Caption_Active_Items.IsNotEmptyOrWhiteSpace() && (SetFilterItemsActiveComplete != null))
            {
                SetFilterItemsActiveComplete.ImageName = Image_Active;
                SetFilterItemsActiveComplete.Caption = Caption_Active_Items;
                SetFilterItemsActiveComplete.ToolTip = ToolTip_Active_Items.IfEmpty("");
            }
        }

        private void SetFilterItemsActiveCompleteToComplete()
        {
            if (Caption_All_Items.IsNotEmptyOrWhiteSpace() && (SetFilterItemsActiveComplete != null))
            {
                SetFilterItemsActiveComplete.ImageName = Image_Complete;
                SetFilterItemsActiveComplete.Caption = Caption_All_Items;
                SetFilterItemsActiveComplete.ToolTip = ToolTip_All_Items.IfEmpty("");
            }
        }
        #endregion
    }
}
