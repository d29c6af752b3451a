/*
 * Lets the user attach a file or folder to the current task through one drop-down action with four
 * operations. Choosing an item raises a single Execute handler, which compares the chosen item by
 * reference and forwards to the matching routine. Both file routines shown here first call
 * SaveCurrentTask. They then pass a chosen path, the frame and the event arguments to
 * CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh. The import variant reads its folder from
 * FileImportController and asks for the source file to be deleted once it has been added.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.Win.Extensions;

namespace Elledex.Module.Win.Controllers
{
    public partial class TaskEntryAddFileControllerWin : NestedTaskEntryFileControllerBaseWin
    {
        private SingleChoiceAction NewFileParent;
        private ChoiceActionItem AddFile;

        private ChoiceActionItem AddFileImport;
        private ChoiceActionItem AddFolder;
        private ChoiceActionItem LinkFile;

        public TaskEntryAddFileControllerWin()
        {
            // ItemIsOperation makes each item run Execute directly instead of acting as a
            // selectable state. Independent keeps the action available whether or not rows are
            // selected.
            NewFileParent = new SingleChoiceAction(this, this.GetActionID(nameof(NewFileParent)), PredefinedCategory.View)
            {
                Caption = "Datei / Ordner hinzufügen",
                ImageName = "Actions_AddCircled",
                SelectionDependencyType = SelectionDependencyType.Independent,
                ItemType = SingleChoiceActionItemType.ItemIsOperation
            };
            NewFileParent.Execute += NewFileParent_Execute;
            // NewFileParent_Execute compares items by reference, so these instances must stay the
            // ones added to Items.
            AddFile = new ChoiceActionItem("Datei hinzufügen", null) { ImageName = "AddFile" };
            AddFileImport = new ChoiceActionItem("Datei hinzufügen aus Fileimport-Ordner", null) { ImageName = "Action_LocalizationImport", ToolTip = "Datei aus dem Elledex Importordner importieren." + Environment.NewLine.Repeat(2) + "Funktioniert nur, wenn Dateien im Importordner vorhanden sind." };
            AddFolder = new ChoiceActionItem("Ordner hinzufügen", null) { ImageName = "Actions_FolderClose", ToolTip = "Link auf einen Ordner hinzufügen" };
            LinkFile = new ChoiceActionItem("Link auf Datei hinzufügen", null) { ImageName = "hyperlink"};
            NewFileParent.Items.Add(AddFile);
            NewFileParent.Items.Add(AddFileImport);
            NewFileParent.Items.Add(AddFolder);
            NewFileParent.Items.Add(LinkFile);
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

        protected override void OnCurrentObjectChanged(ObjectView view, CurrentObjectChangedEventArgs<TaskEntry> args)
        {
            base.OnCurrentObjectChanged(view, args);
            // After every change of the current task entry, this sets the enabled entry for
            // deactivatedActionKeyNoFile back to true on this controller's actions, so they are
            // not left switched off under that key.
            Actions.SetEnabledForKey(true, deactivatedActionKeyNoFile);
        }
        private void NewFileParent_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            if (e.SelectedChoiceActionItem == AddFileImport)
            {
                ImportFile_Execute(sender, e);
            }
            else if (e.SelectedChoiceActionItem == AddFolder)
            {
                AddFolder_Execute(sender, e);
            }
            else if (e.SelectedChoiceActionItem == LinkFile)
            {
                LinkFile_Execute(sender, e);
            }
            else
            {
                // The AddFile item, and any item that matches none of the checks above, opens the
                // plain file picker.
                AddFile_Execute(sender, e);
            }
        }

        private void AddFile_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = false,
            };
            // The dialog result is not checked. A cancelled dialog leaves FileName empty, and the
            // next test treats that as nothing chosen.
            dialog.ShowDialog();
            if (dialog.FileName.IsNotEmptyOrWhiteSpace())
            {
                SaveCurrentTask()
                    .CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(Frame, dialog.FileName, e);
            }
        }

        private void ImportFile_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                var importfolder = FileImportController.GetFileImportFolderPath();
                // If no import folder is configured, there is nothing to import and the action
                // ends quietly.
                if (importfolder.IsEmptyOrWhiteSpace())
                {
                    return;
                }
                var importdir = new DirectoryInfo(importfolder);
                var filestoimport = importdir.EnumerateFiles().Where(f => !f.Attributes.HasFlag(FileAttributes.System | FileAttributes.Hidden));
                // With exactly one file, it is imported at once without a dialog. With several
                // files, a picker opens in the import folder. With none, the action ends without a
                // message. Both import paths pass an empty subject and deleteFileAfterAdding:
                // true.
                if (filestoimport.Count() == 1)
                {
                    var filestoimportfirst = filestoimport.First();
                    SaveCurrentTask()
                        .CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(Frame, filestoimportfirst.FullName, e, subject: "", deleteFileAfterAdding: true);
                }
                else if (filestoimport.Count() > 1)
                {
                    OpenFileDialog dialog = new OpenFileDialog()
                    {
                        Multiselect = false,
                        InitialDirectory = importfolder,
                    };
                    dialog.ShowDialog();
                    if (dialog.FileName.IsNotEmptyOrWhiteSpace())
                    {
                        SaveCurrentTask()
                        .CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(Frame, dialog.FileName, e, subject: "", deleteFileAfterAdding: true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the folder or adding the file is passed on with a
                // message asking the user to retry or to drag and drop into the open task.
                ex.ShowAndThrowUserFriendlyException("Es gab ein Problem bei der Erkennung der zu importierenden Datei. Bitte versuchen Sie es erneut oder nutzen Drag&Drop in den geöffneten Vorgang.");
            }
        }
    }
}
