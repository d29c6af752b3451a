/*
 * Adds a "Nachbearbeiten" button to root list views of BranchMoveLogEntry; when executed, it only
 * shows an information box and changes no data.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    /// <summary>
    /// Aktionen auf der Liste "Bereich ändern Protokoll": Nachbearbeiten (noch Platzhalter).
    /// </summary>
    public class BranchMoveLogController : BusinessObjectListViewController<BranchMoveLogEntry>
    {
        public SimpleAction ProcessEntriesAction { get; }

        public BranchMoveLogController()
            : base()
        {
            // Only root list views get the action, not nested ones.
            TargetViewNesting = Nesting.Root;

            ProcessEntriesAction = new SimpleAction(this, this.GetActionID(nameof(ProcessEntriesAction)), DevExpress.Persistent.Base.PredefinedCategory.RecordEdit)
            {
                Caption = "Nachbearbeiten",
                ToolTip = "Verschiebt die Dateien der markierten Einträge nachträglich (folgt)",
                ImageName = "Action_Refresh",
                SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects
            };

            ProcessEntriesAction.Execute += ProcessEntriesAction_Execute;
        }

        private void ProcessEntriesAction_Execute(object? sender, SimpleActionExecuteEventArgs e)
        {
            Application.ShowInfoBox("Die Nachbearbeitung wird nachgeliefert.", "Bereich ändern Protokoll");
        }
    }
}
