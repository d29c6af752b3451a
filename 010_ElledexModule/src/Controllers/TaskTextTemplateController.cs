/*
 * Adds a chosen text template to the current task of a detail view by creating a new TaskEntry
 * that carries the template text as HTML and the template's id, then commits the change and
 * refreshes the view; the lifecycle overrides only call the base class.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    // View Controller listed for each view in the documentation (https://docs.devexpress.com/eXpressAppFramework/112654/express-app-framework-building-blocks-concepts-and-creation/controllers-in-xaf-applications/view-controllers?v=20121)
    // For more details on Controllers see https://docs.devexpress.com/eXpressAppFramework/113141/express-app-framework-controllers
    public class TaskTextTemplateController : TextTemplateControllerBase<DevExpress.ExpressApp.DetailView, Task, TextTemplate>
    {
        public TaskTextTemplateController()
            : base()
        {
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

        /// <summary>
        /// Does nothing when no task is shown. The entry takes its contact from the task.
        /// TemplateIdTextTemplate is the link that TextTemplateModifyController later uses to find
        /// the entries to update when the template changes. The change is committed right away
        /// through the conflict-checking commit, and then the view is refreshed so that the new
        /// entry appears.
        /// </summary>
        public override void AddTextToObject(TextTemplateBase txtToAdd, SingleChoiceActionExecuteEventArgs e)
        {
            Task t = CurrentObject;
            if (t != null)
            {
                TaskEntry te = ObjectSpace.CreateObject<TaskEntry>();
                te.Contact = t.Contact;
                te.Text = txtToAdd.Text.ToHtml();
                te.TemplateIdTextTemplate = txtToAdd.TemplateId;
                t.Entries.Add(te);
                ObjectSpace.CommitChangesWithConflictCheck(t, Frame);
                View.Refresh();
            }
        }
    }
}
