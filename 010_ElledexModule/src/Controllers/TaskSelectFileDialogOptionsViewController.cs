/*
 * Drives a dialog in which the user picks a task for a TaskSelectFileDialogOptions object from a
 * task list nested in the "Tasks" dashboard item. When the view controls are created, the
 * controller hooks the nested list so that the focused task and its contact are copied into the
 * options object. It switches off most controllers of the nested frame and either narrows the list
 * to the suggested contact's scope through TaskFilterController or applies the object's own task
 * criteria. While a contact scope is active, the view caption shows the scope, the completed
 * filter and the hit count. The dialog's accept action is hooked to validate the choice unless the
 * action is tagged as creating a new task.
 */
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using LlamachantFramework.Module;
using System;
using System.ComponentModel;

namespace Elledex.Module.Controllers
{
    // View Controller listed for each view in the documentation (https://docs.devexpress.com/eXpressAppFramework/112654/express-app-framework-building-blocks-concepts-and-creation/controllers-in-xaf-applications/view-controllers?v=20121)
    // For more details on Controllers see https://docs.devexpress.com/eXpressAppFramework/113141/express-app-framework-controllers
    public class TaskSelectFileDialogOptionsViewController : BusinessObjectDetailViewControllerNoLayoutSave<TaskSelectFileDialogOptions>
    {
        /// <summary>
        /// Tag value compared against the accept action's Tag; when they match,
        /// AcceptAction_Executing skips the document-creation validation.
        /// </summary>
        public const string NewTaskTag = "New";
        /// <summary>
        /// Nested task list found in OnViewControlsCreated; it stays null if the "Tasks" item or
        /// its list view is missing, and the selection, caption and event-unhooking code all depend
        /// on it.
        /// </summary>
        ListView viewTasks;
        DialogController dc;
        /// <summary>
        /// TaskFilterController of the nested frame; it is non-null only once OnViewControlsCreated
        /// has run, and UpdateStatus returns early while it is null.
        /// </summary>
        private TaskFilterController tfc;
        /// <summary>
        /// Using this controller in no layout save mode because simple select object does not have any layout information and so, nothing has to be saved
        /// </summary>
        public TaskSelectFileDialogOptionsViewController()
            : base()
        {
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            try
            {
                if (View.FindItem("Tasks") is DashboardViewItem listviewItemTasks)
                {
                    // The list view exists only after the dashboard item's frame has been created,
                    // which is why this lookup runs here and not in OnActivated.
                    viewTasks = listviewItemTasks?.Frame?.View as ListView;
                    if (viewTasks != null)
                    {
                        // Both events go to the same handler, so a change of selection and a
                        // change of the focused row both update the options object.
                        viewTasks.SelectionChanged += View_SelectionChanged;
                        viewTasks.CurrentObjectChanged += View_SelectionChanged;
                        // Initial sync so the options object already reflects the row that is
                        // focused when the dialog opens.
                        CheckSelection(viewTasks);
                        foreach (Controller controller in listviewItemTasks.Frame.Controllers)
                        {
                            // Name matching is by substring. The exclusion keeps
                            // TaskFilterController active even when its name also contains one of
                            // the listed fragments, because the scope logic below needs it.
                            if (controller.Name.ContainsAny(["Elledex", "Export", "PrintingController", "OpenObjectController", "RecordsNavigationController", "ListViewProcessCurrentObjectController"])
                                && !controller.Name.ContainsAny([nameof(TaskFilterController)])
                                )
                            {
                                // The deactivation is keyed by this controller's name, so only a
                                // SetItemValue call with the same key can turn the controller back
                                // on.
                                controller.Active.SetItemValue("TaskSelectFileDialogOptionsViewController", false);
                                continue;
                            }
                        }

                        tfc = listviewItemTasks.Frame.GetController<TaskFilterController>();
                        // The scope path needs both the filter controller and a suggested contact
                        // that still loads from the object space; a Guid.Empty key or a missing
                        // contact falls through to the plain criteria branch.
                        if (tfc != null && CurrentObject.SuggestedContactOid != Guid.Empty
                            && ObjectSpace.GetObjectByKey<Contact>(CurrentObject.SuggestedContactOid) != null)
                        {
                            InitContactScope();
                        }
                        else
                        {
                            // Setting the criteria under a fixed key replaces any earlier criteria
                            // with that key. If the filter finds no tasks, the key is cleared so
                            // that the dialog never opens on an empty list.
                            viewTasks.CollectionSource.SetCriteria("ContactTasks", CurrentObject.GetTaskCriteria());
                            if (viewTasks.CollectionSource.GetCount() == 0)
                            {
                                viewTasks.CollectionSource.Criteria["ContactTasks"] = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error while building the view is passed to
                // ShowAndThrowUserFriendlyException.
                ex.ShowAndThrowUserFriendlyException();
            }
        }

        /// <summary>
        /// Caption captured before the first status update, so UpdateStatus always builds on the
        /// original caption and never on text it appended earlier.
        /// </summary>
        private string baseCaption;
        /// <summary>
        /// Explains why the list shows a wider scope than the one first chosen; cleared as soon as
        /// the user changes the scope or the completed filter.
        /// </summary>
        private string fallbackNote;

        // Initializes the contact scope for the task file dialog: enables the contact filter of the
        // task filter controller and selects the most specific scope with matching tasks
        // (contact -> company -> all). If no scope matches, a note is shown in the view caption.
        private void InitContactScope()
        {
            // The Guid is held in a local so that the lambda passed to EnableContactScope loads
            // the contact again from the object space on each call instead of keeping one
            // instance.
            Guid suggestedContactOid = CurrentObject.SuggestedContactOid;
            baseCaption = View.Caption;
            tfc.EnableContactScope(() => ObjectSpace.GetObjectByKey<Contact>(suggestedContactOid));

            Contact suggestedContact = ObjectSpace.GetObjectByKey<Contact>(suggestedContactOid);
            // A contact with only a blank or whitespace company name counts as having no company,
            // which rules out the Company scope.
            bool hasCompany = suggestedContact?.CompanyName.IsNotEmptyOrWhiteSpace() is true;

            // Example: a suggested contact that is not unique and has the company name "Meier
            // GmbH" starts in the Company scope; a unique contact, or one without a company,
            // starts in the Contact scope.
            TaskFilterController.ContactScope initialScope = CurrentObject.SuggestedContactIsUnique || !hasCompany
                ? TaskFilterController.ContactScope.Contact
                : TaskFilterController.ContactScope.Company;

            TaskFilterController.ContactScope resultScope = tfc.SetScope(initialScope);
            // The list count is read after SetScope, so it reflects the new filter. An empty
            // Contact scope widens to Company only when a company exists.
            if (viewTasks.CollectionSource.GetCount() == 0
                && resultScope == TaskFilterController.ContactScope.Contact
                && hasCompany)
            {
                resultScope = tfc.SetScope(TaskFilterController.ContactScope.Company);
            }

            // Still empty after the earlier steps: the scope is dropped to None, so the list shows
            // all contacts.
            if (viewTasks.CollectionSource.GetCount() == 0)
            {
                resultScope = tfc.SetScope(TaskFilterController.ContactScope.None);
            }
            // The note is set only when the scope actually used differs from the starting scope.
            // Example: start Contact, end None gives the contact note with the ", auch nicht zur
            // Firma" suffix.
            fallbackNote = resultScope == initialScope ? null
                : initialScope == TaskFilterController.ContactScope.Contact ? "keine Vorgänge zum Kontakt"
                : "keine Vorgänge zur Firma";
            if (resultScope == TaskFilterController.ContactScope.None && fallbackNote != null)
            {
                fallbackNote += ", auch nicht zur Firma";
            }

            // Removing the handlers before adding them prevents a second subscription if this
            // method runs again on the same filter controller.
            tfc.ScopeChanged -= Tfc_StateChanged;
            tfc.ScopeChanged += Tfc_StateChanged;
            tfc.SetFilterItemsActiveComplete.Executed -= Tfc_StateChanged;
            tfc.SetFilterItemsActiveComplete.Executed += Tfc_StateChanged;
            UpdateStatus();
        }

        private void Tfc_StateChanged(object sender, EventArgs e)
        {
            // After any change made by the user, the automatic-fallback note no longer describes
            // the list, so it is dropped before the caption is rebuilt.
            fallbackNote = null;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            if (tfc == null || View == null)
            {
                return;
            }
            Contact suggestedContact = ObjectSpace.GetObjectByKey<Contact>(CurrentObject.SuggestedContactOid);
            string scope = tfc.CurrentScope switch
            {
                TaskFilterController.ContactScope.Contact => $"Kontakt {suggestedContact?.DisplayName}",
                TaskFilterController.ContactScope.Company => $"Firma {suggestedContact?.CompanyName}",
                _ => "alle Kontakte"
            };
            // The caption has the form "<scope>, <completed part>, <count> Treffer" plus the note
            // in parentheses. It is appended to baseCaption after a " | " separator.
            string caption = $"{scope}, {(tfc.ShowsCompleted ? "auch erledigte" : "nur aktive")}, {viewTasks.CollectionSource.GetCount()} Treffer";
            if (fallbackNote.IsNotEmptyOrWhiteSpace())
            {
                caption += $" ({fallbackNote})";
            }
            View.Caption = $"{baseCaption} | {caption}";
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Acquire a reference to the DialogController.
            dc = Frame?.GetController<DialogController>();
            if (dc != null)
            {
                dc.AcceptAction.Executing += AcceptAction_Executing;
            }
        }

        protected override void OnDeactivated()
        {
            // Unhooks every subscription made in OnViewControlsCreated, InitContactScope and
            // OnActivated, so that the nested list and the dialog hold no handlers after
            // deactivation.
            if (tfc != null)
            {
                tfc.ScopeChanged -= Tfc_StateChanged;
                tfc.SetFilterItemsActiveComplete.Executed -= Tfc_StateChanged;
            }
            if (viewTasks != null)
            {
                viewTasks.SelectionChanged -= View_SelectionChanged;
                viewTasks.CurrentObjectChanged -= View_SelectionChanged;
            }
            if (dc != null)
            {
                dc.AcceptAction.Executing -= AcceptAction_Executing;
            }
            base.OnDeactivated();
        }

        private void AcceptAction_Executing(object sender, CancelEventArgs e)
        {
            // Validation applies only when an options object exists and the accept action is not
            // tagged as creating a new task.
            if ((CurrentObject != null)
                && dc?.AcceptAction?.Tag?.ToString() != NewTaskTag
                )
            {
                try
                {
                    CurrentObject.ValidateForDocumentCreation(Application, noPopup: false);
                }
                catch
                {
                    // Any exception thrown by the validation cancels the accept, so the dialog
                    // stays open and the user can pick another task.
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void View_SelectionChanged(object sender, EventArgs e)
        {
            CheckSelection(sender as ListView);
        }
        private void CheckSelection(ListView listView)
        {
            if (listView == null)
            {
                return;
            }
            try
            {
                // The focused task comes from the nested list's object space; GetObject loads it
                // into this view's ObjectSpace before it is assigned to the options object.
                Task task = ObjectSpace.GetObject<Task>((Task)listView.CurrentObject);
                CurrentObject.Task = task;
                // The contact is always taken from the selected task, so it is overwritten
                // whenever the selection changes.
                CurrentObject.Contact = CurrentObject.Task?.Contact;
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException();
            }
        }

    }
}
