/*
 * Brings a task's entry list up to date after entries have been added by key, without throwing
 * away input the user is still editing. Refresh builds a DeferredRefresh whose busy check posts
 * open editors and whose action reloads the task and applies the entries. If the grid's cell
 * editor cannot be posted yet, the refresh stays pending and is retried from the grid view's
 * HiddenEditor event. Retries stop once the refresh has run, or once the grid or the object space
 * is gone. ApplyEntries also works on its own.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Elledex.Module.Win.Services;

public sealed class WinTaskViewUpdater : ITaskViewUpdater {
    private readonly Frame frame;
    private readonly IObjectSpace objectSpace;
    private readonly Task task;

    public WinTaskViewUpdater( Frame frame, IObjectSpace objectSpace, Task task ) {
        this.frame = frame;
        this.objectSpace = objectSpace;
        this.task = task;
    }

    public void Refresh( IReadOnlyList<Guid> newEntryOids ) {
        var window = frame.GetMasterFrame() as WinWindow;
        var gridView = window?.GetTaskEntriesGridViewFromWindow();
        // The busy check has side effects: each attempt first tries to commit the open editors and
        // only then reports whether the refresh must wait.
        var deferred = new DeferredRefresh( () => PostPendingEditors( window?.Form, gridView ), () => RefreshNow( gridView, newEntryOids ) );
        deferred.Request();
        // Without a grid the busy check is always false, so the refresh is pending only when a
        // grid exists to raise HiddenEditor.
        if( !deferred.IsPending || gridView == null )
            return;

        // Declared before it is assigned so that the handler can unsubscribe itself.
        EventHandler? poll = null;
        poll = ( _, _ ) => {
            var gridControl = gridView.GridControl;
            // Stops polling once the grid is disposed, has no window handle (BeginInvoke needs
            // one), or the object space is disposed.
            if( gridControl == null || gridControl.IsDisposed || !gridControl.IsHandleCreated || objectSpace.IsDisposed ) {
                gridView.HiddenEditor -= poll;
                return;
            }
            // Queued rather than run inside HiddenEditor, so the retry happens after the editor
            // has finished closing.
            gridControl.BeginInvoke( () => {
                try {
                    if( !objectSpace.IsDisposed )
                        deferred.Poll();
                } catch( Exception ex ) {
                    ex.Save();
                } finally {
                    // While the refresh is still pending, the handler stays subscribed and waits
                    // for the next editor to close.
                    if( !deferred.IsPending || objectSpace.IsDisposed )
                        gridView.HiddenEditor -= poll;
                }
            } );
        };
        gridView.HiddenEditor += poll;
    }

    /// <summary>Übernimmt offene Editoren – aktive und Zellen-Editoren; true, solange der Zelleneditor des Rasters noch nicht übernommen werden konnte.</summary>
    private static bool PostPendingEditors( Form? form, GridView? gridView ) {
        // Retry is needed only when the grid is editing and PostEditor fails, for example on a
        // cell value that does not validate.
        var needsRetry = gridView?.IsEditing == true && !gridView.PostEditor();
        Control? control = form;
        // Follows ActiveControl from the form down to the innermost focused control; the reference
        // check stops at a control that names itself.
        while( control is ContainerControl { ActiveControl: { } active } && !ReferenceEquals( active, control ) )
            control = active;
        // Validates a focused standalone editor so its value reaches the object; the grid's own
        // editor is skipped because it was posted above.
        if( control is BaseEdit edit && !ReferenceEquals( gridView?.ActiveEditor, edit ) )
            edit.DoValidate();
        // Posts the editor of a different focused view in a focused grid; its result does not hold
        // up the refresh.
        if( control is GridControl grid && grid.FocusedView is ColumnView view && view != gridView && view.IsEditing )
            view.PostEditor();
        return needsRetry;
    }

    private void RefreshNow( GridView? gridView, IReadOnlyList<Guid> newEntryOids ) {
        objectSpace.AsXPObjectSpace().Session.Reload( task );
        if( gridView == null ) {
            AddNewEntries( newEntryOids );
            return;
        }
        // Keeps the focused row in place while the data changes, and Begin/EndDataUpdate batch the
        // additions into a single grid update.
        gridView.OptionsBehavior.KeepFocusedRowOnUpdate = true;
        gridView.BeginDataUpdate();
        try {
            AddNewEntries( newEntryOids );
        } finally {
            gridView.EndDataUpdate();
        }
    }

    private void AddNewEntries( IReadOnlyList<Guid> newEntryOids ) {
        ApplyEntries( objectSpace, task, newEntryOids );
        frame.RefreshTaskEntriesCollection();
    }

    public static void ApplyEntries( IObjectSpace objectSpace, Task task, IReadOnlyList<Guid> entryOids ) {
        foreach( var oid in entryOids ) {
            var entry = objectSpace.GetObjectByKey<TaskEntry>( oid );
            if( entry == null )
                continue;
            // Entries not yet in the collection are added, and entries already present are
            // reloaded. Keys that resolve to no object were skipped above.
            if( !task.Entries.Contains( entry ) )
                task.Entries.Add( entry );
            else
                objectSpace.AsXPObjectSpace().Session.Reload( entry );
        }
    }
}
