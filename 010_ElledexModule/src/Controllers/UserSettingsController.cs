/*
 * Provides three toggle actions in the Filters category for per-user settings: automatic layout
 * saving for nested views, automatic layout saving for list views, and showing completed tasks.
 * Each Execute handler flips one flag in the application's user settings, saves the model and
 * calls SetCaption, which appends " (Deaktiviert)" to the caption of each disabled option. The
 * actions are also kept in a static list shared by all instances. SetCaption copies the new
 * captions to every registered action with the same Id, so buttons in other open windows stay in
 * step. Instances add their actions in the constructor and remove them in OnDeactivated.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.Model;
using System.Collections.Generic;
using System.Linq;


namespace Elledex.Module.Controllers;

public class UserSettingsController : ViewController
{
    SimpleAction ActivateNestedListViewsAutoSaveModelAction;
    SimpleAction DectivateListViewsAutoSaveModelAction;
    SimpleAction ShowTasksCompletedAction;
    /// <summary>
    /// Static, so one list is shared by every instance of this controller in the process; it is
    /// created lazily in the constructor.
    /// </summary>
    static List<SimpleAction> buttons;
    public UserSettingsController()
    {
        // GetActionID is given the field name, and its result becomes the action Id that
        // SetCaption matches on.
        ActivateNestedListViewsAutoSaveModelAction = new(this, this.GetActionID(nameof(ActivateNestedListViewsAutoSaveModelAction)), PredefinedCategory.Filters);
        ActivateNestedListViewsAutoSaveModelAction.Caption = "Layout speichern für Vorgang / Kontakt ";
        ActivateNestedListViewsAutoSaveModelAction.ToolTip = "Layout für Vorgang / Kontakt beim Schließen automatisch speichern (Spaltenbreiten, Sortierung, Filter, Gruppierung). Rücksetzen auf Lieferzustand mit 'Ansicht zurücksetzen'";
        ActivateNestedListViewsAutoSaveModelAction.ImageName = "save";
        ActivateNestedListViewsAutoSaveModelAction.SelectionDependencyType = SelectionDependencyType.Independent;
        ActivateNestedListViewsAutoSaveModelAction.Execute += ActivateNestedViewsAutoSaveModelAction_Execute;

        DectivateListViewsAutoSaveModelAction = new(this, this.GetActionID(nameof(DectivateListViewsAutoSaveModelAction)), PredefinedCategory.Filters);
        DectivateListViewsAutoSaveModelAction.Caption = "Layout speichern für Vorgangs- / Wiedervorlage- / Kontakt - Liste";
        DectivateListViewsAutoSaveModelAction.ToolTip = "Layout für Vorgangs- / Wiedervorlage- / Kontakt - Liste beim Schließen automatisch speichern (Spaltenbreiten, Sortierung, Filter, Gruppierung). Rücksetzen auf Lieferzustand mit 'Ansicht zurücksetzen'.";
        DectivateListViewsAutoSaveModelAction.ImageName = "save";
        DectivateListViewsAutoSaveModelAction.SelectionDependencyType = SelectionDependencyType.Independent;
        DectivateListViewsAutoSaveModelAction.Execute += DeactivateListViewsAutoSaveModelAction_Execute;

        ShowTasksCompletedAction = new SimpleAction(this, this.GetActionID(nameof(ShowTasksCompletedAction)), PredefinedCategory.Filters);
        ShowTasksCompletedAction.Caption = "Erledigte Vorgänge in Listen anzeigen";
        ShowTasksCompletedAction.ToolTip =
            "Zeigt in Vorgangslisten beim Öffnen auch erledigte Vorgänge. Wirkt beim nächsten Öffnen der Liste.";

        ShowTasksCompletedAction.ImageName = "FilterShowTaskStatusCompleted";
        ShowTasksCompletedAction.SelectionDependencyType = SelectionDependencyType.Independent;
        ShowTasksCompletedAction.Execute += ShowTasksCompletedAction_Execute;

        // Any exception from registration or the first caption update is discarded, so
        // construction still completes.
        try {
            if (buttons == null)
            {
                buttons = new List<SimpleAction>();
            }
            buttons.Add(ActivateNestedListViewsAutoSaveModelAction);
            buttons.Add(DectivateListViewsAutoSaveModelAction);
            buttons.Add(ShowTasksCompletedAction);
            // SetCaption returns early when there are no user settings, which leaves the
            // constructor captions in place.
            SetCaption();
        }
        catch { }
    }
    void ActivateNestedViewsAutoSaveModelAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        if (this.Application.GetUserSettings() != null)
        {
            // Each handler reads user settings through GetUserSettings each time instead of
            // caching them, and does nothing when the result is null.
            Application.GetUserSettings().Common.ActivateNestedListViewsAutoSaveModel = !Application.GetUserSettings().Common.ActivateNestedListViewsAutoSaveModel;
            Application.SaveModelChanges();
            SetCaption();
        }
    }
    void DeactivateListViewsAutoSaveModelAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        if (this.Application.GetUserSettings() != null)
        {
            Application.GetUserSettings().Common.DeactivateListViewsAutoSaveModel = !Application.GetUserSettings().Common.DeactivateListViewsAutoSaveModel;
            Application.SaveModelChanges();
            this.SetCaption();
        }
    }
    private void ShowTasksCompletedAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        if (this.Application.GetUserSettings() != null)
        {
            this.Application.GetUserSettings().Task.ShowTasksCompleted = !this.Application.GetUserSettings().Task.ShowTasksCompleted;
            this.Application.SaveModelChanges();
            this.SetCaption();
        }
    }
    public void SetCaption()
    {

        try
        {
            var userSettings = this.Application.GetUserSettings();
            if (userSettings == null) { return; }

            string deactiveStateString = " (Deaktiviert)";
            ActivateNestedListViewsAutoSaveModelAction.Caption =
            userSettings.Common.ActivateNestedListViewsAutoSaveModel
            ? "Layout speichern für Vorgang / Kontakt "
            : "Layout speichern für Vorgang / Kontakt " + deactiveStateString;
            // This flag has the opposite sense to the other two: true means saving is off, so true
            // gets the " (Deaktiviert)" suffix.
            DectivateListViewsAutoSaveModelAction.Caption =
                userSettings.Common.DeactivateListViewsAutoSaveModel
                    ? "Layout speichern für Vorgangs- / Wiedervorlage- / Kontakt - Liste" + deactiveStateString
                    : "Layout speichern für Vorgangs- / Wiedervorlage- / Kontakt - Liste";
            ShowTasksCompletedAction.Caption =
                userSettings.Task.ShowTasksCompleted
                    ? "Erledigte Vorgänge in Listen anzeigen"
                    : "Erledigte Vorgänge in Listen anzeigen" + deactiveStateString;



            // Actions with the same Id from other controller instances take this instance's
            // caption, so toggling in one window relabels the matching button in another window
            // whose controller is still registered.
            foreach (SimpleAction item in buttons.Where(x => x.Id == this.ActivateNestedListViewsAutoSaveModelAction.Id))
            {
                item.Caption = ActivateNestedListViewsAutoSaveModelAction.Caption;
            }
            foreach (SimpleAction item in buttons.Where(x => x.Id == this.DectivateListViewsAutoSaveModelAction.Id))
            {
                item.Caption = DectivateListViewsAutoSaveModelAction.Caption;
            }
            foreach (SimpleAction item in buttons.Where(x => x.Id == this.ShowTasksCompletedAction.Id))
            {
                item.Caption = ShowTasksCompletedAction.Caption;
            }
        }
        catch { }
    }
    protected override void OnActivated()
    {
        base.OnActivated();
        // Captions are refreshed on activation and again after the controls are created, so they
        // reflect settings changed from another window.
        SetCaption();
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        SetCaption();
    }
    protected override void OnDeactivated()
    {
        try
        {
            // Removing this instance's actions keeps later SetCaption calls from other instances
            // away from them; any exception here is ignored.
            buttons.Remove(this.ActivateNestedListViewsAutoSaveModelAction);
            buttons.Remove(this.DectivateListViewsAutoSaveModelAction);
            buttons.Remove(this.ShowTasksCompletedAction);
        }
        catch
        {
        }
        base.OnDeactivated();
    }
}
