/*
 * Adds the "Entwurfs-E-Mail erstellen" action to the nested task entry controller and keeps it
 * enabled whenever the current task entry changes.
 */
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public partial class TaskEmailDraftDocumentControllerWin : NestedTaskEntryFileControllerBaseWin
{
    /// <summary>
    /// Public so the ribbon controller for Task detail views can reach this controller and call
    /// DoExecute on the action.
    /// </summary>
    public SimpleAction CreateEmailDraft;

    public TaskEmailDraftDocumentControllerWin()
        : base()
    {
        this.CreateEmailDraft = new SimpleAction(
            this,
            this.GetActionID(nameof(CreateEmailDraft)),
            PredefinedCategory.RecordEdit)
        {
            Caption = "Entwurfs-E-Mail erstellen",
            ImageName = "Glyph_Mail",
            SelectionDependencyType = SelectionDependencyType.Independent

        };
        this.CreateEmailDraft.Execute += this.ShowEmailDialogOptions;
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

    protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.ObjectView view, CurrentObjectChangedEventArgs<TaskEntry> args)
    {
        base.OnCurrentObjectChanged(view, args);

        try
        {
            // Removes the no-task and no-file disable keys, so neither condition keeps the action
            // disabled for the new entry; any exception during removal is ignored.
            this.CreateEmailDraft.Enabled.RemoveItem(deactivatedActionKeyNoTask);
            this.CreateEmailDraft.Enabled.RemoveItem(deactivatedActionKeyNoFile);
        }
        catch { }
    }
}
