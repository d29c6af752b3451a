/*
 * Handles the view-variant menu commands. It saves the list view's layout and filter as a named
 * ViewSettingsStore, switches between stored variants and a default, and widens or narrows a
 * variant's filter by the selected rows. A variant is the view model's user-differences XML:
 * SaveViewVariantToXML reads it from the live model, and TryLoadViewVariantFromXML puts it back by
 * detaching the view, replacing its differences and reattaching it. IsLayoutProcessed is raised
 * around both so the model-saving handler lets these saves through. IsDefaultViewSelected decides
 * whether the default settings are captured before a variant overwrites the model. UpdateActions
 * rebuilds the variant list, and UpdateActionsActive then gates rename, delete and two layout
 * controllers on ownership.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Utils;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract partial class ViewVariantsControllerBase<TObjectType>
{
    /// <summary>
    /// Dispatches by reference comparison against the item fields; an item matching none of them
    /// does nothing.
    /// </summary>
    private void ViewVariantsCommandsAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        ChoiceActionItem selectedItem = e.SelectedChoiceActionItem;

        if (selectedItem == createViewVariant)
            ShowPopupWindow(e);
        else if (selectedItem == addWithCurrentSelectionViewVariantItem)
        {
            var (keyMemberName, selectedKeys) = GetSelectionInfo();

            if (selectedKeys.Count > 0)
            {
                // Example: keys 5 and 9 on Oid give [Oid] In (5, 9), and a view filter [Active] =
                // True turns this into [Active] = True And [Oid] In (5, 9).
                var inOperator = new InOperator(keyMemberName, selectedKeys);
                var combinedCriteria = CriteriaOperator.Parse(View.Model?.Filter);

                // When the parsed model filter is null, the In list alone becomes the filter.
                var finalFilter = combinedCriteria is not null
                    ? new GroupOperator(GroupOperatorType.And, combinedCriteria, inOperator)
                    : (CriteriaOperator)inOperator;

                this.ApplyFilterToEditor(finalFilter);
            }

            // The popup opens even with no usable selection; the filter is then left as it was,
            // and the new variant captures the view unchanged.
            this.ShowPopupWindow(e);
        }
        else if (selectedItem == editAddItemsViewVariantItem)
        {
            var (keyMemberName, selectedKeys) = this.GetSelectionInfo();

            if (selectedKeys.Count > 0)
            {
                var additionCriteria = new InOperator(keyMemberName, selectedKeys);
                var existingCriteria = CriteriaOperator.Parse(this.View.Model?.Filter);
                // Extends the current filter rather than nesting it when it is already a key In
                // list; see CombineWithOr.
                var combined = CombineWithOr(keyMemberName, existingCriteria, additionCriteria);

                this.ApplyFilterToEditor(combined);
                // Writes the changed model straight into the selected variant, or into the default
                // settings when none is selected.
                this.UpdateCurrentView();
            }
        }
        else if (selectedItem == editExecludeItemsViewVariantItem)
        {
            var (keyMemberName, selectedKeys) = this.GetSelectionInfo();

            if (selectedKeys.Count > 0)
            {
                var exclusionCriteria = new InOperator(keyMemberName, selectedKeys);
                var existingCriteria = CriteriaOperator.Parse(this.View.Model?.Filter);
                // A key In list loses the selected keys; any other filter gets an And Not clause,
                // see CombineWithAndNot.
                var combined = CombineWithAndNot(keyMemberName, existingCriteria, exclusionCriteria);

                this.ApplyFilterToEditor(combined);
                this.UpdateCurrentView();
            }
        }
        // Update
        else if (selectedItem == updateViewVariant)
        {
            this.UpdateCurrentView();
        }
        // Edit-Name
        else if (selectedItem == editViewVariantItem)
        {
            this.ShowPopupWindow(e);

        }
        else if (selectedItem == deleteViewVariant)
        {
            // Deletion runs only when the subclass's confirmation returns true.
            if (this.ShowDeleteConfirmationMessage())
                this.DeleteViewVariant();
        }
    }

    private void ShowPopupWindow(SingleChoiceActionExecuteEventArgs e)
    {
        IObjectSpace objectSpace = this.Application.CreateObjectSpace(typeof(ViewSettingsStore));
        // Borrows the dialog controller of CreateViewVariantAction for the modal window, while the
        // detail view itself is built here on a fresh object space.
        CustomizePopupWindowParamsEventArgs popupWindowParams = this.CreateViewVariantAction.GetPopupWindowParams();
        // Edit
        if (e.SelectedChoiceActionItem == this.editViewVariantItem)
        {
            // Rename reopens the currently selected store inside the new object space, so edits
            // happen there and not in the space it was listed from.
            var store = objectSpace.GetObject<ViewSettingsStore>(this.SelectViewVariantAction.SelectedItem?.Data as ViewSettingsStore);
            popupWindowParams.View = this.Application.CreateDetailView(objectSpace, store);
        }
        // Insert
        else
            popupWindowParams.View = Application.CreateDetailView(objectSpace, objectSpace.CreateObject<ViewSettingsStore>());

        e.ShowViewParameters.CreatedView = popupWindowParams.View;
        e.ShowViewParameters.Controllers.Add(popupWindowParams.DialogController);
        e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
    }

    private void CreateViewVariantAction_CustomizePopupWindowParams(object sender, CustomizePopupWindowParamsEventArgs e)
    {
        var objectSpace = e.Application.CreateObjectSpace<ViewSettingsStore>();

        e.View = e.Application.CreateDetailView(objectSpace, objectSpace.CreateObject<ViewSettingsStore>());
    }

    private void CreateViewVariantAction_Execute(object sender, PopupWindowShowActionExecuteEventArgs e)
    {
        var store = (ViewSettingsStore)e.PopupWindowViewCurrentObject;

        // Owner and target type are set only on new stores, so renaming keeps the original owner.
        if (store.Session.IsNewObject(store))
        {
            store.OwnerId = this.currentUserId;
            store.TargetObjectType = this.TargetObjectType ?? this.View.ObjectTypeInfo.Type;
        }

        // ViewId is rewritten on every save, and the XML is taken from this view's current model.
        store.ViewId = this.View.Id;
        this.SaveViewVariantToXML(store);
        this.IsDefaultViewSelected = false;
        // UpdateActions looks up the saved name among the rebuilt items to select it.
        this.UpdateActions(store.Name);
    }

    private void DeleteViewVariant()
    {
        // Nothing is deleted when the Standard item, whose Data is null, is selected.
        var filterContext = this.SelectViewVariantAction.SelectedItem.Data as ViewSettingsStore;
        if (filterContext != null)
        {
            // The view is switched back to the default settings first; the store is deleted only
            // if that reload succeeds.
            if (this.TryLoadViewVariantFromXML(this.defaultUserSettings))
            {
                // GetObject brings the store from the space it was listed in into this separate
                // space, which performs the delete.
                using (var os = this.Application.CreateObjectSpace<ViewSettingsStore>())
                {
                    var storeObject = os.GetObject<ViewSettingsStore>(filterContext);

                    os.Delete(storeObject);
                    os.CommitChanges();

                    this.IsDefaultViewSelected = true;
                    // Passing null rebuilds the list without the deleted store and selects the
                    // Standard item.
                    this.UpdateActions(null);
                }
            }
        }
    }

    private void SelectViewVariantAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        bool success = false;
        ChoiceActionItem selectedItem = this.SelectViewVariantAction.SelectedItem;

        // In the list built by UpdateActions, only the Standard item has null Data.
        if (selectedItem.Data != null)
        {
            var store = (ViewSettingsStore)selectedItem.Data;

            // Stored XML names the list view it was saved from; that Id is replaced by this view's
            // Id so a store shared with other views of the same type loads here. A null Xml is
            // passed on as null.
            string modifiedXml = store.Xml?.Replace(
                $"ListView Id=\"{store.ViewId}\"",
                $"ListView Id=\"{this.View.Id}\"");

            success = this.TryLoadViewVariantFromXML(modifiedXml);
        }
        else if (this.TryLoadViewVariantFromXML(this.defaultUserSettings))
        {
            this.IsDefaultViewSelected = true;
            success = true;
        }

        // lastSelectedItem is set only in UpdateActions, so a failure returns to the item selected
        // when the list was last rebuilt.
        this.SelectViewVariantAction.SelectedItem = success ? selectedItem : this.lastSelectedItem;
        this.UpdateActionsActive();
    }


    private void UpdateCurrentView()
    {
        var store = this.SelectViewVariantAction?.SelectedItem?.Data as ViewSettingsStore;

        // With no variant selected this only saves the model, and the default snapshot is then
        // refreshed from it.
        this.SaveViewVariantToXML(store);

        if (store is null)
            this.UpdateDefaultSettings(this.View.Model);
    }

    private void View_ModelSaving(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // While a variant is shown and no load or save of ours is running, the default differences
        // are put back and the save is cancelled, so changes to a variant never reach the default
        // layout.
        if (!this.IsLayoutProcessed && !this.IsDefaultViewSelected)
        {
            this.SetDifferences(this.defaultUserSettings, this.View.Model);

            e.Cancel = true;
        }
    }

    private void SetDifferences(string xml, DevExpress.ExpressApp.Model.IModelView model)
    {
        var userDifferences = new Dictionary<string, string>();
        // The same key is read back in SaveViewVariantToXML and UpdateDefaultSettings.
        userDifferences.Add("", xml);
        UserDifferencesHelper.SetUserDifferences(model, userDifferences);
    }

    private bool TryLoadViewVariantFromXML(string xml)
    {
        bool isSuccessful = false;
        // Captured before SetView(null) detaches the view, because the same instance is reattached
        // below.
        var listView = this.Frame.View as ListView;

        // Raised before the view switch so that OnDeactivated and OnActivated, if the switch
        // triggers them, skip event rewiring and the default snapshot.
        this.IsLayoutProcessed = true;

        Type schedulerControllerType = null;

        // Every frame controller is put into update mode. The one whose type name is
        // SchedulerListViewController has its key looked up so it can be removed from the frame
        // before the switch.
        foreach (ISupportUpdate controller in this.Frame.Controllers)
        {
            if (controller.GetType().Name == "SchedulerListViewController")
                schedulerControllerType = this.Frame.Controllers.FindKeyByValue(controller as Controller);

            controller.BeginUpdate();
        }

        if (schedulerControllerType != null)
            this.Frame.Controllers.Remove(schedulerControllerType);

        try
        {
            // When detaching fails nothing is loaded and the result stays false.
            if (this.Frame.SetView(null, true))
            {
                // If the default was showing, its current differences are captured first so they
                // can be restored later.
                if (this.IsDefaultViewSelected)
                {
                    this.UpdateDefaultSettings(listView.Model);
                    this.IsDefaultViewSelected = false;
                }

                this.SetDifferences(xml, listView.Model);

                // LoadModel rebuilds the view from the replaced differences before it goes back
                // into the frame.
                listView.LoadModel();

                this.Frame.SetView(listView);

                isSuccessful = true;
            }
        }
        finally
        {
            // EndUpdate runs in finally, so controllers leave update mode even if loading throws.
            foreach (ISupportUpdate controller in this.Frame.Controllers)
                controller.EndUpdate();
        }
        this.IsLayoutProcessed = false;

        return isSuccessful;
    }

    private (string KeyMemberName, List<object> SelectedKeys) GetSelectionInfo()
    {
        var objectType = this.TargetObjectType ?? this.View.ObjectTypeInfo.Type;
        // Falls back to the member name Oid when no type info or key member is found.
        var keyMemberName = XafTypesInfo.Instance.FindTypeInfo(objectType)?.KeyMember?.Name ?? "Oid";

        // Null keys are dropped, so a count of zero means nothing usable is selected.
        var selectedKeys = this.View.SelectedObjects
            .Cast<object>()
            .Select(obj => this.View.ObjectSpace.GetKeyValue(obj))
            .Where(v => v is not null)
            .ToList();

        return (keyMemberName, selectedKeys);
    }



    // Kombiniert das bestehende Filter-Kriterium mit einem neuen InOperator.
    // Falls das bestehende Kriterium bereits ein InOperator auf dem gleichen
    // KeyMember ist, werden die Werte vereinigt (Or-Logik).
    // Andernfalls wird ein GroupOperator(Or) verwendet.
    private static CriteriaOperator CombineWithOr(string keyMemberName, CriteriaOperator existing, InOperator addition)
    {
        if (existing is InOperator inOp
            && inOp.LeftOperand is OperandProperty prop
            && prop.PropertyName == keyMemberName)
        {
            // Example: [Oid] In (1, 2) plus (2, 3) gives [Oid] In (1, 2, 3); operands are compared
            // by their ToString text, so 2 is kept once.
            var existingKeys = new HashSet<string>(inOp.Operands.Select(o => o.ToString()));
            var merged = inOp.Operands.ToList();
            foreach (var key in addition.Operands)
                if (existingKeys.Add(key.ToString()))
                    merged.Add(key);

            return new InOperator(new OperandProperty(keyMemberName), merged);
        }

        // Any other filter, such as [Active] = True, becomes [Active] = True Or [Oid] In (3), so
        // the added rows appear next to the filtered ones.
        return existing is not null
            ? new GroupOperator(GroupOperatorType.Or, existing, addition)
            : addition;
    }

    // Entfernt IDs des aktuellen Views aus dem bestehenden Filter-Kriterium.
    // Falls das bestehende Filter-Kriterium ein InOperator auf dem KeyMember ist,
    // werden die ausgeschlossenen Einträge entfernt.
    // Andernfalls wird ein AND-NOT-Operator erstellt.
    private static CriteriaOperator CombineWithAndNot(string keyMemberName, CriteriaOperator existing, InOperator exclusion)
    {
        if (existing is InOperator inOp
            && inOp.LeftOperand is OperandProperty prop
            && prop.PropertyName == keyMemberName)
        {
            // Example: [Oid] In (1, 2, 3) minus (2) gives [Oid] In (1, 3); keys are matched by
            // their ToString text.
            var excludeKeys = new HashSet<string>(exclusion.Operands.Select(o => o.ToString()));
            var remaining = inOp.Operands.Where(o => !excludeKeys.Contains(o.ToString())).ToList();
            // Excluding every listed key keeps the list and adds the exclusion, so no rows show.
            // Example: (1, 2) minus (1, 2) matches nothing, rather than giving an empty list.
            return remaining.Count > 0 
                ? new InOperator(new OperandProperty(keyMemberName), remaining) 
                : new GroupOperator(GroupOperatorType.And, existing, new UnaryOperator(UnaryOperatorType.Not, exclusion));
        }

        // With no existing filter the result is Not [Oid] In (...), which shows every row except
        // the excluded ones.
        return existing is not null
            ? new GroupOperator(GroupOperatorType.And, existing, new UnaryOperator(UnaryOperatorType.Not, exclusion))
            : new UnaryOperator(UnaryOperatorType.Not, exclusion);
    }

    private void SaveViewVariantToXML(ViewSettingsStore store)
    {
        // The flag wraps SaveModel so View_ModelSaving lets this save through instead of
        // cancelling it.
        this.IsLayoutProcessed = true;

        this.View.SaveModel();

        this.IsLayoutProcessed = false;

        if (store is not null)
        {
            // The XML is read from the model just saved and committed through the store's own
            // session, cast to UnitOfWork.
            store.Xml = UserDifferencesHelper.GetUserDifferences(this.View.Model)[""];
            ((UnitOfWork)store.Session).CommitChanges();
        }
    }

    private void UpdateDefaultSettings(DevExpress.ExpressApp.Model.IModelView model)
    {
        // Snapshot used to restore the default layout in View_ModelSaving, when Standard is picked
        // and before a variant is deleted.
        this.defaultUserSettings = UserDifferencesHelper.GetUserDifferences(model)[""];
    }

    private void UpdateActions(string itemToSelectCaption)
    {
        this.SelectViewVariantAction.Items.Clear();
        // Cleared so a failed selection cannot fall back to an item from the previous list.
        this.lastSelectedItem = null;

        // Load filters from database and add them to the popup action
        var criteria = CriteriaOperator.FromLambda<ViewSettingsStore>(
            x => (x.ViewId == View.Id
                  || (x.IsSharedSameType && x.TargetObjectType == (TargetObjectType ?? View.ObjectTypeInfo.Type)))
              && (x.IsShared || x.OwnerId == null || x.OwnerId == currentUserId));

        // Lists stores saved for this view or flagged IsSharedSameType for the same target type,
        // and of those only ones that are shared, ownerless or owned by the current user, sorted
        // by name.
        var viewSettingsStores = Application.CreateObjectSpace<ViewSettingsStore>().GetObjects<ViewSettingsStore>(criteria)
            .OrderBy(x => x.Name);

        foreach (var viewSettingsStore in viewSettingsStores)
            this.SelectViewVariantAction.Items.Add(new ChoiceActionItem(viewSettingsStore.Name, viewSettingsStore));

        // Add default item - it corresponds to default model differences settings and is always displayed
        if (this.SelectViewVariantAction.Items.Count > 0)
        {
            // Standard carries null Data, which the handlers treat as the default settings; it is
            // added only when at least one store exists, so with none the list stays empty.
            var defaultItem = new ChoiceActionItem("Standard", null);
            this.SelectViewVariantAction.Items.Insert(0, defaultItem);

            // An unknown or null caption falls back to the Standard item.
            var itemToSelect = this.SelectViewVariantAction.Items.FindItemByID(itemToSelectCaption);
            this.SelectViewVariantAction.SelectedItem = itemToSelect is not null ? itemToSelect : defaultItem;
            this.lastSelectedItem = this.SelectViewVariantAction.SelectedItem;
        }
        this.UpdateActionsActive();
    }

    private void UpdateActionsActive()
    {
        var filterContext = this.SelectViewVariantAction.SelectedItem?.Data as ViewSettingsStore;

        bool hasDeleteRights = false;

        if (this.SelectViewVariantAction.Items.Count > 0 && filterContext != null)
        {
            // Rename and delete are enabled only for a selected store that the current user owns,
            // or for any store when the user is in the Administrators role; Standard never
            // qualifies.
            if (filterContext.OwnerId == this.currentUserId
                || this.Application?.CurrentUser?.IsUserInRole("Administrators") == true)
            {
                hasDeleteRights = true;
            }
        }

        this.editViewVariantItem.Enabled["HasVariants"] = hasDeleteRights;
        this.deleteViewVariant.Enabled["HasVariants"] = hasDeleteRights;

        // The reset and auto-save layout controllers are switched off exactly while an editable
        // variant is selected, under the same HasVariants key.
        this.Frame?.GetController<ResetViewSettingsController>()?.Active["HasVariants"] = !hasDeleteRights;
        this.Frame?.GetController<AutoSaveLayoutListViewsController>()?.Active["HasVariants"] = !hasDeleteRights;
    }
}
