/*
 * Adds a "new entry" drop-down action to task-related views that creates a plain text entry, an
 * incoming or outgoing phone call, or a post entry on the current task. When the view's current
 * object changes, the action is enabled only while a current task can be resolved, and a selected
 * Contact is remembered for new entries. When executed without a parent task, the work goes into a
 * fresh object space and the new entry opens in its own detail view. Post entries always open in a
 * modal edit window.
 */
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;


namespace Elledex.Module.Controllers.BaseControllers
{ 
    public class TaskEntryNewControllerBase<TView, TObjectType> : BusinessObjectViewController<TView, TObjectType>
        where TView : ObjectView
        where TObjectType : class
    {
        /// <summary>
        /// Set only when the current object is a Contact and never cleared here, so it keeps the
        /// last contact seen; the execute handler prefers it over the task's own contact.
        /// </summary>
        protected Contact LinkedContact { get; set; }
        public TaskEntryNewControllerBase() : base()
        {
            DevExpress.Persistent.Base.PredefinedCategory pcat;
            try
            {
                // Detail views place the action in the View category and everything else in
                // ObjectsCreation; if reading TypeOfView throws, ObjectsCreation is used.
                if (this.TypeOfView == typeof(DevExpress.ExpressApp.DetailView))
                {
                    pcat = DevExpress.Persistent.Base.PredefinedCategory.View;
                }
                else
                {
                    pcat = DevExpress.Persistent.Base.PredefinedCategory.ObjectsCreation;
                }
            }
            catch
            {
                pcat = DevExpress.Persistent.Base.PredefinedCategory.ObjectsCreation;
            }

            // The id includes the concrete controller type name, so each derived controller
            // registers a distinct action id.
            NewTaskEntry = new SingleChoiceAction(this, this.GetType().Name + ".NewTaskEntry", pcat);
            NewTaskEntry.Caption = "Neuer Eintrag";
            NewTaskEntry.ImageName = "TextBox";
            // ItemIsOperation makes each item run Execute directly rather than act as a persistent
            // selection.
            NewTaskEntry.ItemType = DevExpress.ExpressApp.Actions.SingleChoiceActionItemType.ItemIsOperation;
            NewTaskEntry.Execute += NewTaskEntry_Execute;

            // The execute handler tells these items apart by reference equality, so these field
            // instances must be the ones added to Items.
            NewTaskEntryText = new ChoiceActionItem("Neuer Eintrag", null);
            NewTaskEntryText.ImageName = "TextBox";
            NewTaskEntry.Items.Add(NewTaskEntryText);
            NewCallIn = new ChoiceActionItem("Eingehender Anruf", null);
            NewCallIn.ImageName = "Glyph_Phone";
            NewTaskEntry.Items.Add(NewCallIn);
            NewCallOut = new ChoiceActionItem("Ausgehender Anruf", null);
            NewCallOut.ImageName = "BO_Phone";
            NewTaskEntry.Items.Add(NewCallOut);
            NewPost = new ChoiceActionItem("Post", null);
            NewPost.ImageName= "BO_Product";
            NewTaskEntry.Items.Add(NewPost);

        }

        protected override void OnCurrentObjectChanged(TView view, CurrentObjectChangedEventArgs<TObjectType> args)
        {
            // Enabling under the "NoTask" key lets this state combine with other keys on the same
            // actions without overwriting them.
            this.Actions.SetEnabledForKey(this.View.GetCurrentTask().IsNotNull(), deactivatedActionKeyNoTask);
            if (args.CurrentObject is Contact c)
            {
                this.LinkedContact = c;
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

        private void NewTaskEntry_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            // With a parent task, the entry is created in this view's object space; without one, a
            // separate object space is used and the entry is shown in its own view below.
            bool hasParentTask = this.View.GetParentTask().IsNotNull();
            var os = this.ObjectSpace;
            if (hasParentTask is false)
            {
                os = this.Application.CreateObjectSpace(typeof(Task));
            }
            var currentTask = this.View.GetCurrentTask(os);
            if (currentTask is not null)
            {
                Contact actContact = this.LinkedContact ?? currentTask.Contact;
                // Re-fetches the contact into the object space being used, because it may come
                // from another space.
                if (actContact is not null)
                    actContact = os.GetObject(actContact);

                TaskEntry newEntry = null;
                if (e.SelectedChoiceActionItem == NewCallIn
                    || e.SelectedChoiceActionItem == NewCallOut)
                {
                    // NewCallIn gives Incoming; NewCallOut gives Outgoing.
                    EntryDirection direction = e.SelectedChoiceActionItem == NewCallIn ? EntryDirection.Incoming : EntryDirection.Outgoing;
                    newEntry = currentTask.AddTaskEntryPhoneCall(os, actContact, direction);
                    
                }
                else if (e.SelectedChoiceActionItem == NewPost)
                {
                    // With a parent task, the post gets its own TaskEntry object space, so its
                    // modal dialog can be saved or discarded apart from the host view; the task is
                    // re-fetched into that space before the entry is added.
                    var taskEntryObjectSpace = hasParentTask ? this.Application.CreateObjectSpace(typeof(TaskEntry)): os;
                    newEntry = taskEntryObjectSpace.GetObject(currentTask).AddTaskEntryPost(taskEntryObjectSpace, EntryDirection.Incoming);

                    var baseDetailViewId = this.Application.GetDetailViewId(typeof(TaskEntry));
                    string detailViewId = baseDetailViewId + "_Post";
                    // Try to find model view for TaskEntry DetailView_Post
                    var entryDetailViewModelView = this.Application.Model.Views.FirstOrDefault(v => v.Id == detailViewId) as IModelDetailView;

                    // The model is looked up by the id "<TaskEntry detail view id>_Post"; if none
                    // exists, the base TaskEntry detail view node is cloned under that id.
                    if (entryDetailViewModelView == null)
                    {
                        // Fallback: clone base TaskEntry DetailView model with the "_Post" Id
                        var baseModelNode = this.Application.Model.Views.FirstOrDefault(v => v.Id == baseDetailViewId) as ModelNode;
                        entryDetailViewModelView = baseModelNode?.Clone(detailViewId) as IModelDetailView;
                    }
                    var modelView = entryDetailViewModelView;
                    // Changes the caption, image and edit permission on the model node itself,
                    // which is shared by every later view created from it.
                    modelView.Caption ="Post: " + currentTask.Subject;
                    modelView.ImageName = NewPost.ImageName;
                    modelView.AllowEdit = true;

                    DetailView detailView = this.Application.CreateDetailView(taskEntryObjectSpace, modelView, true, newEntry);
                    detailView.ViewEditMode = DevExpress.ExpressApp.Editors.ViewEditMode.Edit;
                    e.ShowViewParameters.CreatedView = detailView;
                    e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                    // Returns early, so the generic show-and-refresh step after the branches is
                    // skipped for posts.
                    return;
                }
                else
                {
                    // Plain text entry: only the contact is set before it is added to the task's
                    // Entries collection.
                    newEntry = os.CreateObject<TaskEntry>();
                    newEntry.Contact = actContact;
                    currentTask.Entries.Add(newEntry);
                }

                
                // Only in the separate-object-space case is a detail view opened and the host view
                // refreshed; with a parent task, the entry stays uncommitted in the host's object
                // space.
                if (hasParentTask is false)
                {
                    e.ShowViewParameters.CreatedView = this.Application.CreateDetailView(os, newEntry);
                    this.View.Refresh();
                }
            }
        }



        /// <summary>
        /// Key passed to SetEnabledForKey when the action state depends on whether a current task
        /// exists.
        /// </summary>
        private const string deactivatedActionKeyNoTask = "NoTask";
        public SingleChoiceAction NewTaskEntry;
        public ChoiceActionItem NewTaskEntryText;
        public ChoiceActionItem NewCallIn;
        public ChoiceActionItem NewCallOut;
        public ChoiceActionItem NewPost;
    }
}
