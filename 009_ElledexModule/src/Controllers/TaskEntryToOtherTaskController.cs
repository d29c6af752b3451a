/*
 * Lets a task entry be moved, copied or linked to another task in two ways. The first is a choice
 * action that opens a modal lookup list of tasks. The second is dragging a row from a nested entry
 * grid onto the tab header of a task opened in the main window. A left mouse-down on a data row
 * arms the drag and subscribes the mouse-move and drag handlers; mouse-move starts the drag with
 * an effect taken from the held modifier keys, and the drop resolves the target task's detail view
 * and calls ProcessEntry. Current-object changes enable the link item only for entries with a file
 * and switch the actions off for appointments.
 */
using Elledex.Extensions;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Persistent.Base;
using DevExpress.Utils;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraBars.Docking2010.Views.Tabbed;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Base.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Controllers.BaseControllers;
using ListView = DevExpress.ExpressApp.ListView;

namespace Elledex.Module.Controllers {
    public partial class TaskEntryToOtherTaskController : NestedTaskEntryFileControllerBaseWin {
        private SingleChoiceAction TaskEntryToOtherTaskParent;
        private ChoiceActionItem MoveEntryAction;
        private ChoiceActionItem CopyEntryAction;
        private ChoiceActionItem LinkEntryAction;
        private GridView gridView;
        private GridControl gridControl;
        private DocumentManager documentManager;
        private MdiClient mdiClient;
        /// <summary>
        /// Row hit at mouse-down; non-null means a drag is armed. Each mouse-down clears it, and so
        /// does each started drag.
        /// </summary>
        private GridHitInfo downHitInfo;
        /// <summary>
        /// Effect chosen when the drag starts; both DragOver handlers report it so the cursor
        /// matches, and null leaves the event's effect as it is.
        /// </summary>
        private DragDropEffects? dragDropEffect;
        /// <summary>
        /// Key under which the actions are disabled while the current entry is an appointment.
        /// </summary>
        public const string deactivatedActionKeyAppointment = "NoAppointmentSupport";

        public TaskEntryToOtherTaskController() : base() {
            IgnoreNoFile = true;
            // The action only runs with exactly one selected entry, and each choice item executes
            // directly instead of toggling a state.
            TaskEntryToOtherTaskParent = new SingleChoiceAction(this, this.GetActionID(nameof(TaskEntryToOtherTaskParent)), PredefinedCategory.RecordEdit) {
                Caption = "Eintrag in anderen Vorgang ...",
                ImageName = "AssignTaskToTask4",
                ToolTip = "Eintrag in anderen Vorgang ...",
                SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
                ItemType = SingleChoiceActionItemType.ItemIsOperation
            };
            TaskEntryToOtherTaskParent.Execute += new SingleChoiceActionExecuteEventHandler(TaskEntryToOtherTaskParent_Execute);
            // Each item's Data is its TaskEntryAction, which later becomes the lookup dialog's
            // Tag.
            MoveEntryAction = new ChoiceActionItem("Verschieben", TaskEntryAction.Move) { ImageName = "MoveEntry" };
            CopyEntryAction = new ChoiceActionItem("Kopieren", TaskEntryAction.Copy) { ImageName = "Action_Copy_CellValue" };
            LinkEntryAction = new ChoiceActionItem("Verlinken", TaskEntryAction.Link) { ImageName = "ModelEditor_Links" };
            TaskEntryToOtherTaskParent.Items.Add(MoveEntryAction);
            TaskEntryToOtherTaskParent.Items.Add(CopyEntryAction);
            TaskEntryToOtherTaskParent.Items.Add(LinkEntryAction);
        }
        protected override void OnDeactivated() {
            if(!(gridView is null)) {
                gridView.MouseDown -= GridView_MouseDown;
            }
            // Also drops the drag-time handlers in case a drag was armed but never finished.
            UnsubscribeControlEvents();
            base.OnDeactivated();
        }
        protected override void OnViewControlsCreated() {
            base.OnViewControlsCreated();
            // Dragging is only wired for list views shown in a nested frame, that is, embedded in
            // another view.
            if(Frame.IsOfType<NestedFrame>()) {
                documentManager = Application.GetDocumentManager();
                gridView = ((View as ListView)?.Editor as GridListEditor)?.GridView;
                if(!(gridView is null)) {
                    gridView.MouseDown += GridView_MouseDown;
                }
            }
        }
        private void SubscribeControlEvents() {
            if(!(gridView is null)) {
                gridView.MouseMove += GridView_MouseMove;
                gridControl = gridView.GridControl;
                gridControl.DragOver += Control_DragOver;
            }
            // The MdiClient among the main form's controls is the drop target; AllowDrop is set so
            // it receives DragDrop.
            mdiClient = Application?.GetMainWindow()?.Form?.Controls?.OfType<MdiClient>().FirstOrDefault();
            if(!(mdiClient is null)) {
                mdiClient.DragDrop += MdiClient_DragDrop;
                mdiClient.DragOver += Control_DragOver;
                mdiClient.AllowDrop = true;
            }
        }
        /// <summary>
        /// Each control is checked on its own because gridControl and mdiClient are only assigned
        /// once SubscribeControlEvents has run.
        /// </summary>
        private void UnsubscribeControlEvents() {
            if(!(gridView is null)) {
                gridView.MouseMove -= GridView_MouseMove;
            }
            if(!(gridControl is null)) {
                gridControl.DragOver -= Control_DragOver;
            }
            if(!(mdiClient is null)) {
                mdiClient.DragDrop -= MdiClient_DragDrop;
                mdiClient.DragOver -= Control_DragOver;
            }
        }
        private void Control_DragOver(object sender, DragEventArgs e) {
            if(dragDropEffect.HasValue) {
                e.Effect = dragDropEffect.Value;
            }
        }
        private void GridView_MouseDown(object sender, MouseEventArgs e) {
            try {
                downHitInfo = null;
                var grid = sender as GridView;
                if(grid.IsNull()) {
                    return;
                }
                var hitInfo = grid.CalcHitInfo(e.Location);
                // Only left clicks on data rows arm a drag; group and other special rows have
                // negative handles.
                if(hitInfo.IsNull() || hitInfo.RowHandle < 0 || e.Button != MouseButtons.Left) {
                    return;
                }
                if(Control.ModifierKeys.HasAnyFlag(Keys.Control, Keys.Shift, Keys.Alt, Keys.None)) {
                    downHitInfo = hitInfo;
                    // Unsubscribing first keeps repeated clicks from attaching the same handlers
                    // twice.
                    UnsubscribeControlEvents();
                    SubscribeControlEvents();
                }

            } catch(Exception ex) {
                ex.Save();
            }
        }
        private void GridView_MouseMove(object sender, MouseEventArgs e) {
            try {
                if(downHitInfo.IsNull() || e.Button != MouseButtons.Left) {
                    return;
                }
                var dragSize = SystemInformation.DragSize;
                // A SystemInformation.DragSize rectangle is centred on the mouse-down point. For
                // example, a 4 by 4 size with a hit at (100,50) gives a rectangle starting at
                // (98,48), and the drag only starts once the pointer leaves it.
                var dragRect = new Rectangle(new Point(downHitInfo.HitPoint.X - dragSize.Width / 2, downHitInfo.HitPoint.Y - dragSize.Height / 2), dragSize);
                if(!dragRect.Contains(e.Location)) {
                    var grid = sender as GridView;
                    if(grid.IsNull()) {
                        return;
                    }
                    grid.SelectRow(downHitInfo.RowHandle);
                    grid.GridControl.AllowDrop = true;
                    // No modifier or Alt links, Ctrl copies and Shift moves; combinations such as
                    // Ctrl+Shift match none of these, give null, and no drag starts.
                    dragDropEffect = Control.ModifierKeys switch {
                        Keys.None => DragDropEffects.Link,
                        Keys.Alt => DragDropEffects.Link,
                        Keys.Control => DragDropEffects.Copy,
                        Keys.Shift => DragDropEffects.Move,
                        _ => null
                    };
                    if(dragDropEffect.HasValue) {
                        // The drag data is this controller's list view itself, which
                        // MdiClient_DragDrop compares with View to accept only its own drags.
                        grid.GridControl.DoDragDrop(View, dragDropEffect.Value);
                        mdiClient.DoDragDrop(View, dragDropEffect.Value);
                    }
                    downHitInfo = null;
                    // Marking the mouse event handled stops the grid from processing the move
                    // itself once the drag has begun.
                    DXMouseEventArgs.GetMouseArgs(e).Handled = true;
                    UnsubscribeControlEvents();
                }

            } catch(Exception ex) {
                ex.Save();
            }
        }
        private async void MdiClient_DragDrop(object sender, DragEventArgs e) {
            try {
                // The drop point is turned into a tabbed-view hit, and only a drop on a tab header
                // counts; that tab's document is activated.
                var info = documentManager.CalcHitInfo(((MouseEventArgs)DXMouseEventArgs.GetMouseArgs(sender as Control, e)).Location) as TabbedViewHitInfo;
                if(info.Info.InHeader) {
                    documentManager.View.Controller.Activate(info.Document);
                    var form = info.Document?.Form;
                    // Proceeds only when the window behind the tab shows a Task detail view and
                    // the dropped data is this same list view, compared by hash code.
                    if(this.GetWinApplication().GetWindows().FirstOrDefault(x => x.Form == form)?.View is DetailView taskDV && taskDV.ObjectTypeInfo.Type == typeof(Task) && e.Data.GetData(typeof(ListView)) is ListView listView && listView.GetHashCode() == View.GetHashCode()) {
                        taskDV.ObjectSpace.CommitChanges();
                        if (taskDV.CurrentObject.IsNull()) {
                            // A detail view without a current object yet is awaited through its
                            // Initialization task before its Oid is read.
                            await taskDV.Initialization;
                        }
                        // Maps the drop effect back to a TaskEntryAction; any other effect passes
                        // null.
                        ProcessEntry((taskDV.CurrentObject as Task)?.Oid, e.Effect == DragDropEffects.Copy ? TaskEntryAction.Copy : e.Effect == DragDropEffects.Link ? TaskEntryAction.Link : e.Effect == DragDropEffects.Move ? TaskEntryAction.Move : null);
                    }
                }
            } catch(Exception ex) {
                ex.Save();
            } finally {
                // Runs whether the drop is processed, rejected or throws, so the drag handlers
                // never stay attached after a drop.
                UnsubscribeControlEvents();
            }
        }
        protected override void OnCurrentObjectChanged(DevExpress.ExpressApp.ObjectView view, CurrentObjectChangedEventArgs<TaskEntry> args) {
            base.OnCurrentObjectChanged(view, args);
            try {
                if(CurrentObject != null && CurrentObject.File.IsNotNull()) {
                    // Linking needs a file: with a file the NoFile disable key is removed, without
                    // one the link item is disabled under that key.
                    if (LinkEntryAction.Enabled.Contains(deactivatedActionKeyNoFile)) {
                        LinkEntryAction.Enabled.RemoveItem(deactivatedActionKeyNoFile);
                    }
                } else {
                    LinkEntryAction.Enabled.SetItemValue(deactivatedActionKeyNoFile, false);
                }
                // Actions stay enabled when there is no current object or the entry is not an
                // appointment.
                Actions.SetEnabledForKey(CurrentObject is null || CurrentObject.Type != EntryType.Appointment, deactivatedActionKeyAppointment);
            } catch(Exception ex) {
                ex.Save();
            }
        }
        private void TaskEntryToOtherTaskParent_Execute(System.Object sender, SingleChoiceActionExecuteEventArgs e) {
            TaskEntryToOtherTaskParent_StartDestionationSelection(e);
        }
        private void TaskEntryToOtherTaskParent_StartDestionationSelection(SingleChoiceActionExecuteEventArgs e) {
            try {
                // The lookup uses its own object space, separate from this view's.
                var os = Application.CreateObjectSpace(typeof(Task));
                var listViewId = Application.FindListViewId(typeof(Task));
                var cvm = Application.FindModelView(listViewId) as IModelListView;
                // Without a model for the default Task list view, no lookup window is shown.
                if(cvm is null) return;

                var cs = Application.CreateCollectionSource(os, typeof(Task), listViewId);
                e.ShowViewParameters.CreatedView = Application.CreateListView(cvm, cs, true);
                e.ShowViewParameters.CreatedView.Caption = "Eintrag " + e.SelectedChoiceActionItem.Caption + " in ...";
                e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                e.ShowViewParameters.Context = TemplateContext.LookupWindow;
                // Only the listed controllers plus the dialog controller are created for the
                // lookup window.
                e.ShowViewParameters.CreateAllControllers = false;
                e.ShowViewParameters.Controllers.Add(Application.CreateController<FillActionContainersController>());
                e.ShowViewParameters.Controllers.Add(Application.CreateController<ListViewProcessCurrentObjectController>());
                e.ShowViewParameters.Controllers.Add(Application.CreateController<WindowTemplateController>());
                var dialogController = Application.CreateController<DialogController>();
                // The dialog does not commit its object space on accept;
                // TaskEntryToOtherTask_Execute handles the chosen task.
                dialogController.SaveOnAccept = false;
                dialogController.Accepting += TaskEntryToOtherTask_Execute;
                // Tag carries the chosen item's TaskEntryAction (Move, Copy or Link) to the accept
                // handler, and becomes null if Data holds something else.
                dialogController.Tag = e.SelectedChoiceActionItem?.Data as TaskEntryAction?;
                e.ShowViewParameters.Controllers.Add(dialogController);

            } catch { }
        }
    }
}
