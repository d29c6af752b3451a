/*
 * Adds a Tools-category action, only on root views, that writes the view's current layout into the
 * model through View.SaveModel. It raises the shared static IsSaving flag for just the span of
 * that call. A failure goes to ShowAndThrowUserFriendlyException with a fixed German message, and
 * the finally block resets the flag in every case.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Utils;
using Elledex.Extensions;
using System;

namespace Elledex.Module.Controllers;

/// <summary>
/// Ermöglicht dem Benutzer, das aktuelle Layout (Spaltenbreiten, Sortierung, Filter, Gruppierung)
/// über <see cref="View.SaveModel"/> zu speichern.
/// </summary>
public class SaveLayoutController : ViewController
{
    public SimpleAction SaveLayoutAction;
    /// <summary>
    /// Static, so one value is shared by every instance of this controller and can be read from
    /// elsewhere; it is true only while SaveLayoutAction_Execute is inside SaveModel.
    /// </summary>
    public static bool IsSaving = false;

    public SaveLayoutController()
    {
        // Root nesting keeps the action off nested views such as embedded lists.
        TargetViewNesting = Nesting.Root;

        SaveLayoutAction = new SimpleAction(this, this.GetActionID("SaveLayoutAction"), DevExpress.Persistent.Base.PredefinedCategory.Tools)
        {
            // Caption – sichtbarer Text im UI.
            Caption = "Layout speichern",

            ImageName = "Action_SaveScript",

            ToolTip = "Aktuell sichtbares Layout speichern (Spaltenbreiten, Sortierung, Filter, Gruppierung). " +
                      "Rücksetzen auf Lieferzustand mit 'Ansicht zurücksetzen'"

            // ConfirmationMessage ist nicht gesetzt → es gibt keinen Bestätigungs-Dialog.
        };

        SaveLayoutAction.Execute += SaveLayoutAction_Execute;
    }

    private void SaveLayoutAction_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            IsSaving = true;
            
            // Speichert die Layout-Modell-Einstellungen des aktuellen Views.
            View.SaveModel();
        }
        catch (Exception ex)
        {
            // useDefaultTxtIfTxtIsEmpty is false, so the given message is used as it stands and
            // not swapped for a default text.
            ex.ShowAndThrowUserFriendlyException(
                "Das Layout konnte nicht gespeichert werden. Bitte starten Sie Elledex neu und versuchen es erneut.",
                useDefaultTxtIfTxtIsEmpty: false);
        }
        finally
        {
            IsSaving = false;
        }
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }
    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }
}
