/*
 * Declares the actions and state of a generic list-view controller for personal view variants.
 * These are a command menu for saving, renaming, deleting and selection-based filtering, a chooser
 * listing stored variants, and a popup action whose dialog parameters serve the variant editor.
 * Menu items are kept as fields so the command handler can tell them apart by reference.
 * Activation records the current user, hooks the view's model saving and, unless a layout switch
 * is running, wires the handlers, snapshots the default settings and fills the chooser. Subclasses
 * supply the delete confirmation and may apply filters to their editor.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract partial class ViewVariantsControllerBase<TObjectType> : BusinessObjectListViewController<TObjectType>
        where TObjectType : class
{
    public const string STR_Caption_ViewVariantCommandsAction = "Persönliche Ansichten";
    private SingleChoiceAction ViewVariantsCommandsAction;
    private PopupWindowShowAction CreateViewVariantAction;
    private SingleChoiceAction SelectViewVariantAction;

    /// <summary>
    /// Default-layout differences XML, restored when Standard is picked, before a variant is
    /// deleted, and on blocked model saves.
    /// </summary>
    private string defaultUserSettings;
    /// <summary>
    /// Current user's Oid as a string, compared with ViewSettingsStore.OwnerId; null when there is
    /// no current user.
    /// </summary>
    private string currentUserId;
    /// <summary>
    /// Chooser item that SelectViewVariantAction_Execute returns to when loading fails.
    /// </summary>
    private ChoiceActionItem lastSelectedItem;

    // Actions
    private ChoiceActionItem createViewVariant;
    private ChoiceActionItem updateViewVariant;
    private ChoiceActionItem editViewVariantItem;
    private ChoiceActionItem deleteViewVariant;
    private ChoiceActionItem addWithCurrentSelectionViewVariantItem;
    private ChoiceActionItem editAddItemsViewVariantItem;
    private ChoiceActionItem editExecludeItemsViewVariantItem;
    private bool isLayoutProcessed;

    /// <summary>
    /// True while the default settings rather than a stored variant are shown; View_ModelSaving
    /// blocks saves only when it is false.
    /// </summary>
    public bool IsDefaultViewSelected { get; private set; }



    public ViewVariantsControllerBase()
    {
        // ItemIsOperation makes the items act as one-off commands rather than a kept selection.
        this.ViewVariantsCommandsAction = new SingleChoiceAction(this, this.GetType().Name + ".ViewVariantsCommandsAction", DevExpress.Persistent.Base.PredefinedCategory.View)
        {
            Caption = STR_Caption_ViewVariantCommandsAction,
            ImageName = "Navigation_Item_ViewVariant",
            ItemType = SingleChoiceActionItemType.ItemIsOperation,
            ShowItemsOnClick = true, // Show filters on menu item click
        };
        this.createViewVariant = new ChoiceActionItem("Als neue Ansicht speichern", null)
        {
            ImageName = "Action_New"
        };
        this.updateViewVariant = new ChoiceActionItem("Ansicht speichern", null)
        {
            ImageName = "Action_Save",
            BeginGroup = true,
        };
        this.editViewVariantItem = new ChoiceActionItem("Ansicht umbenennen", null)
        {
            ImageName = "Action_Edit"
        };
        this.deleteViewVariant = new ChoiceActionItem("Ansicht löschen", null)
        {
            ImageName = "Action_Delete",
            BeginGroup = true,
        };
        this.addWithCurrentSelectionViewVariantItem = new ChoiceActionItem("Neue Ansicht aus aktueller Markierung", null)
        {
            ImageName = "Action_New",
            BeginGroup = true,
        };
        this.editAddItemsViewVariantItem = new ChoiceActionItem("Markierung in Ansicht einschließen", null)
        {
            ImageName = "Action_Filter",
        };
        this.editExecludeItemsViewVariantItem = new ChoiceActionItem("Markierung aus aktueller Ansicht ausschließen", null)
        {
            ImageName = "Action_Filter",
        };


        // BeginGroup on the item objects draws the separators in this menu order.
        this.ViewVariantsCommandsAction.Items.Add(this.createViewVariant);
        this.ViewVariantsCommandsAction.Items.Add(this.updateViewVariant);
        this.ViewVariantsCommandsAction.Items.Add(this.editViewVariantItem);
        this.ViewVariantsCommandsAction.Items.Add(this.deleteViewVariant);
        this.ViewVariantsCommandsAction.Items.Add(this.addWithCurrentSelectionViewVariantItem);
        this.ViewVariantsCommandsAction.Items.Add(this.editExecludeItemsViewVariantItem);

        // Create action used to select filters
        SelectViewVariantAction = new SingleChoiceAction(this, this.GetType().Name + ".SelectViewVariantAction", DevExpress.Persistent.Base.PredefinedCategory.View)
        {
            Caption = "Auswahl Ansichten",
            PaintStyle = DevExpress.ExpressApp.Templates.ActionItemPaintStyle.CaptionAndImage,
            ToolTip = "Wählen Sie eine Ansicht aus"
        };
        // Create action used to create new filters
        CreateViewVariantAction = new PopupWindowShowAction(this, this.GetType().Name + ".CreateViewVariantAction", "ViewVariantsController")
        {
            ImageName = "Action_New"
        };

        // Only the two choice actions are registered here; CreateViewVariantAction is used for its
        // popup parameters in ShowPopupWindow.
        this.Actions.Add(this.ViewVariantsCommandsAction);
        this.Actions.Add(this.SelectViewVariantAction);
    }

    /// <summary>
    /// The value is also written to SaveLayoutController.IsSaving, so raising it around a load or
    /// save affects that controller too.
    /// </summary>
    public bool IsLayoutProcessed { get => this.isLayoutProcessed; set { this.isLayoutProcessed = value; SaveLayoutController.IsSaving = value; } }

    protected override void OnActivated()
    {
        base.OnActivated();

        // Kept as a string because store OwnerId values are compared and assigned with it.
        this.currentUserId = this.Application?.CurrentUser?.Oid.ToString();

        // Subscribed on every activation, including reload-triggered ones, and removed again in
        // OnDeactivated.
        this.View.ModelSaving += this.View_ModelSaving;

        // A reload can reactivate this controller while the flag is raised; skipping this block
        // keeps the current selection, flags and default snapshot intact.
        if (!this.IsLayoutProcessed)
        {
            this.RegisterEvents();

            // Set the initial state to "all records" 
            this.UpdateDefaultSettings(this.View.Model);
            this.IsDefaultViewSelected = true;

            this.UpdateActions(null);
        }
    }

    protected override void OnDeactivated()
    {
        if (this.View != null)
            this.View.ModelSaving -= this.View_ModelSaving;

        // Handlers stay wired across a reload-triggered deactivation, so they are still attached
        // when the view returns.
        if (!this.IsLayoutProcessed)
        {
            this.UnRegisterEvents();
        }

        base.OnDeactivated();
    }

    private void RegisterEvents()
    {
        // Unsubscribing first keeps a second RegisterEvents call from attaching each handler
        // twice.
        this.UnRegisterEvents();

        if (this.ViewVariantsCommandsAction != null)
            this.ViewVariantsCommandsAction.Execute += this.ViewVariantsCommandsAction_Execute;

        if (this.SelectViewVariantAction != null)
            this.SelectViewVariantAction.Execute += this.SelectViewVariantAction_Execute;

        if (this.CreateViewVariantAction != null)
            this.CreateViewVariantAction.Execute += this.CreateViewVariantAction_Execute;
    }

    private void UnRegisterEvents()
    {
        if (this.ViewVariantsCommandsAction != null)
            this.ViewVariantsCommandsAction.Execute -= this.ViewVariantsCommandsAction_Execute;

        if (this.SelectViewVariantAction != null)
            this.SelectViewVariantAction.Execute -= SelectViewVariantAction_Execute;

        if (this.CreateViewVariantAction != null)
            this.CreateViewVariantAction.Execute -= this.CreateViewVariantAction_Execute;
    }

    /// <summary>
    /// Receives the combined criteria from the selection commands; the base implementation does
    /// nothing with it.
    /// </summary>
    protected virtual void ApplyFilterToEditor(CriteriaOperator criteria) { /* no default behavior */ }
    /// <summary>
    /// DeleteViewVariant proceeds only when this returns true; the default argument is the prompt
    /// text.
    /// </summary>
    protected abstract bool ShowDeleteConfirmationMessage(string message = "Möchten Sie diese Ansicht wirklich löschen?");
}
