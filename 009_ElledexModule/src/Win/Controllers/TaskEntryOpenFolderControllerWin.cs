/*
 * Adds a single-selection toolbar action that opens Windows Explorer with the current task entry's
 * file selected. Enablement is recomputed each time the current object changes, under two separate
 * keys, so the action is usable only when both conditions hold.
 */
using System.Diagnostics;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryOpenFolderControllerWin : BusinessObjectViewController<TaskEntry>
    {
        const string deactivatedActionKeyNoTaskOrFile = "NoTaskOrFile";
        const string deactivatedActionKeyHiddenPath = "HiddenPath";

        private SimpleAction OpenFolder;

        public TaskEntryOpenFolderControllerWin()
        {
            OpenFolder = new SimpleAction(this, this.GetActionID(nameof(OpenFolder)), PredefinedCategory.ViewsHistoryNavigation)
            {
                Caption = "Ordner öffnen",
                ImageName = "BO_Folder",
                SelectionDependencyType = SelectionDependencyType.RequireSingleObject
            };
            OpenFolder.Execute += OpenFolder_Execute;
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

            // First key: the action is disabled while there is no current entry or the entry has
            // no File object.
            Actions.SetEnabledForKey(CurrentObject.IsNotNull() && CurrentObject.File.IsNotNull(), deactivatedActionKeyNoTaskOrFile);
            // Second key: the action is also disabled when File.FullName is blank or contains a
            // '$' anywhere, e.g. \\host\c$\doc.pdf.
            Actions.SetEnabledForKey(CurrentObject.IsNotNull() && CurrentObject.File.IsNotNull() && CurrentObject.File.FullName.IsNotEmptyOrWhiteSpace() && !CurrentObject.File.FullName.Contains("$"), deactivatedActionKeyHiddenPath);
        }

        private void OpenFolder_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            // Explorer's /select switch opens the containing folder with the item highlighted. The
            // path is wrapped in quotes so spaces survive, e.g. C:\A B\x.pdf becomes /select,
            // "C:\A B\x.pdf".
            Process.Start("explorer.exe", "/select, \"" + CurrentObject.FilePath + "\"");
        }
    }
}
