/*
 * Adds an edit action to task entry list views. It opens the e-mail draft linked to the selected
 * entry in a modal detail view. The action's Active state is stored under deactivateReason and
 * recomputed on every grid selection change. The handler is attached once the view controls exist
 * and detached on deactivation. This controller does not set the key before the first selection
 * change.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers
{
    public class TaskEntryEMailDraftDocumentEditControllerWin : BusinessObjectListViewController<TaskEntry>
    {
        /// <summary>
        /// Key under which this controller records whether the current entry has a draft. A false
        /// value deactivates the action.
        /// </summary>
        private const string deactivateReason = "NoEMailDraftDocument";
        private SimpleAction EMailDraftDocumentEdit;
        public TaskEntryEMailDraftDocumentEditControllerWin()
        {
            EMailDraftDocumentEdit = new SimpleAction(this, this.GetActionID(nameof(EMailDraftDocumentEdit)), PredefinedCategory.Edit)
            {
                Caption = "Entwurf editieren",
                ToolTip = "Markierten E-Mail-Entwurf editieren",
                ImageName = "Actions_Edit",
                SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
            };
            EMailDraftDocumentEdit.Execute += EMailDraftDocumentEdit_Execute;
        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            // Errors while attaching the handler are swallowed, so a view without an editor never
            // updates the action state.
            try
            {
                if(View != null && View.Editor != null)
                {
                    View.Editor.SelectionChanged += Editor_SelectionChanged;
                }
            }
            catch { }
        }
        protected override void OnDeactivated()
        {
            try
            {
                if (View != null && View.Editor != null)
                {
                    View.Editor.SelectionChanged -= Editor_SelectionChanged;
                }
            }
            catch { }
            base.OnDeactivated();
        }

        private void Editor_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                // No current object counts the same as no draft, so the action is deactivated when
                // nothing is focused.
                bool haveemaildraft = CurrentObject.IsNotNull() && CurrentObject.EmailDraftDocument.IsNotNull();

                EMailDraftDocumentEdit.Active.SetItemValue(deactivateReason, haveemaildraft);
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        private void EMailDraftDocumentEdit_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                if(CurrentObject.EmailDraftDocument != null)
                {
                    // A separate object space is created and the draft is fetched into it with
                    // GetObject. The modal detail view therefore works in that space rather than
                    // in the list view's object space.
                    IObjectSpace os = Application.CreateObjectSpace(typeof(EmailDraftDocument));
                    var emaildraft = os.GetObject(CurrentObject.EmailDraftDocument);
                    e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                    e.ShowViewParameters.Context = TemplateContext.View;
                    e.ShowViewParameters.CreatedView = Application.CreateDetailView(os, emaildraft);
                }
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException("");
            }
        }
    }
}
