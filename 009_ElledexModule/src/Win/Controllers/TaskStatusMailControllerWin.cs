/*
 * Adds a "StatusMail erstellen" drop-down action to Task detail views, with four recipient
 * choices. When the Outlook check fails, the controller deactivates itself. On execution it first
 * commits pending changes through the conflict check and stops silently if that throws. It then
 * collects the Oids of the selected task entries and asks the user whether to limit the mail to
 * them. It maps the chosen item to a MailType and passes both to BOExtensions.CreateStatusMail.
 */
using System;
using System.Linq;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskStatusMailControllerWin : BusinessObjectDetailViewController<Task>
    {
        /// <summary>
        /// ItemIsOperation makes each item run the action directly rather than act as a selectable
        /// state.
        /// </summary>
        private SingleChoiceAction CreateStatusMailAction;
        public ChoiceActionItem CreateStatusMailUser;
        public ChoiceActionItem CreateStatusMailCreator;
        public ChoiceActionItem CreateStatusMailVerteilerIntern;
        public ChoiceActionItem CreateStatusMailVerteilerExtern;

        public TaskStatusMailControllerWin()
        {
            CreateStatusMailAction = new SingleChoiceAction(this, GetType().Name + ".CreateStatusMailAction", PredefinedCategory.Reports)
            {
                Caption = "StatusMail erstellen",
                ImageName = "MailStatusReport",
                SelectionDependencyType = SelectionDependencyType.Independent,
                ItemType = SingleChoiceActionItemType.ItemIsOperation
            };
            CreateStatusMailAction.Execute += CreateStatusMail_Execute;

            // These instances are compared by reference in CreateStatusMail, so the public fields
            // must keep pointing at the items added here.
            CreateStatusMailUser = new ChoiceActionItem("Zuständig", null);
            CreateStatusMailAction.Items.Add(CreateStatusMailUser);
            CreateStatusMailCreator = new ChoiceActionItem("Ersteller", null);
            CreateStatusMailAction.Items.Add(CreateStatusMailCreator);
            // BeginGroup draws a separator between the two personal recipients and the two
            // distribution-list choices.
            CreateStatusMailVerteilerIntern = new ChoiceActionItem("Verteiler Intern", null) { BeginGroup = true };
            CreateStatusMailAction.Items.Add(CreateStatusMailVerteilerIntern);
            CreateStatusMailVerteilerExtern = new ChoiceActionItem("Verteiler Extern", null);
            CreateStatusMailAction.Items.Add(CreateStatusMailVerteilerExtern);
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            try
            {
                // Setting the "NoOutlook" key to false deactivates the controller and hides its
                // action. If the check itself throws, the error is only saved and the controller
                // stays active.
                if (!OutlookExtensions.CheckIsCorrectOutlookInstalled())
                    Active.SetItemValue("NoOutlook", false);
            }
            catch (Exception ex)
            {
                MessageAndExceptionsExtensions.Save(ex, "", false, false);
            }
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        /// <summary>
        /// async void event handler: an exception after the await is caught by the second try block
        /// here, not by the caller.
        /// </summary>
        private async void CreateStatusMail_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            try
            {
                // Any exception from the commit ends execution before a mail is built.
                MasterFrameControllerExtensions.CommitChangesWithConflictCheck(ObjectSpace, CurrentObject, Frame);
            }
            catch
            {
                return;
            }

            try
            {
                Guid[] entryOids = null;
                var listView = XafViewExtensions.GetTaskEntriesListPropertyEditorFromDetailView(View)?.ListView;
                // Null when the detail view has no task-entries list editor, and empty when
                // nothing is selected.
                Guid[] selectedOids = listView == null
                    ? null
                    : EnumerableExtensions.Select(listView.SelectedObjects.OfType<TaskEntry>(), x => x.Oid, true).ToArray();

                // With 3 entries selected the user is asked "Nur die 3 markierten Einträge…".
                // Answering no, or having no selection, leaves entryOids null.
                bool onlySelected = selectedOids != null && selectedOids.Length > 0;
                if (onlySelected)
                    onlySelected = await XafApplicationExtensions.GetUserChoiceAsync(Application, $"Nur die {selectedOids.Length} markierten Einträge in die Statusmail übernehmen?", "Statusmail");

                if (onlySelected)
                    entryOids = selectedOids;

                CreateStatusMail(e.SelectedChoiceActionItem, entryOids);
            }
            catch (Exception ex)
            {
                MessageAndExceptionsExtensions.ShowWithoutThrowException(ex, Application, "");
            }
        }

        private void CreateStatusMail(ChoiceActionItem selectedChoiceItem, Guid[] entryOids)
        {
            // Any item that matches none of the four fields falls back to the mail for the
            // responsible employee.
            MailType mailType = MailType.StatusMailToMitarbeiter;
            try
            {
                if (selectedChoiceItem == CreateStatusMailUser)
                    mailType = MailType.StatusMailToMitarbeiter;
                else if (selectedChoiceItem == CreateStatusMailCreator)
                    mailType = MailType.StatusMailToErsteller;
                else if (selectedChoiceItem == CreateStatusMailVerteilerIntern)
                    mailType = MailType.StatusMailToVerteilerIntern;
                else if (selectedChoiceItem == CreateStatusMailVerteilerExtern)
                    mailType = MailType.StatusMailToVerteilerExtern;
                else
                    mailType = MailType.StatusMailToMitarbeiter;
            }
            catch
            {
            }

            BOExtensions.CreateStatusMail(CurrentObject, Application, mailType, false, entryOids);
        }
    }
}
