/*
 * Lets files or mails dropped onto a row of a Task list grid be attached to that row's task. After
 * the view controls exist, the controller looks for a GridListEditor's grid, turns on dropping and
 * hooks DragOver and DragDrop. OnDeactivated unhooks them through the stored gridControl field. On
 * a drop, GetTaskFromCursor focuses the row under the cursor and returns its task.
 * HandleDragDropAsync then shows an overlay, may let the user switch to the task a dragged mail is
 * already linked to, reads the mails, and passes the drop to an open detail window of that task or
 * to the current frame.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraSplashScreen;
using Elledex.Extensions;
using Elledex.Mail;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Drop;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Module.Win.Drop;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Forms;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.Win.Controllers;

public class TaskDropFileController : BusinessObjectListViewController<Task>
{
    /// <summary>
    /// Kept after OnViewControlsCreated so OnDeactivated can detach the same handlers it attached;
    /// stays null when the editor is not a GridListEditor or has no grid.
    /// </summary>
    private DevExpress.XtraGrid.GridControl gridControl;

    public TaskDropFileController()
    {

    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        if (this.gridControl != null)
        {
            this.gridControl.DragOver -= this.GridControl_DragOver;
            this.gridControl.DragDrop -= this.GridControl_DragDrop;
        }

        base.OnDeactivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        if (this.View.Editor is not GridListEditor listEditor)
        {
            return;
        }

        gridControl = listEditor.GridView?.GridControl;
        if (gridControl == null)
        {
            return;
        }

        // Without AllowDrop the grid raises no DragOver or DragDrop events.
        gridControl.AllowDrop = true;
        gridControl.DragOver += this.GridControl_DragOver;
        gridControl.DragDrop += this.GridControl_DragDrop;
    }

    private void GridControl_DragOver(object sender, DragEventArgs e)
    {
        // Recomputed on every DragOver; the CheckDragOver extension decides which effect, if any,
        // the cursor shows.
        e.Effect = e.CheckDragOver(base.Application);
    }

    /// <summary>
    /// async void because it is an event handler, so exceptions are caught here and shown through
    /// ShowWithoutThrowException instead of escaping the handler.
    /// </summary>
    private async void GridControl_DragDrop(object sender, DragEventArgs e)
    {
        try
        {
            if (e.CancelDragDrop())
            {
                return;
            }

            var grid = (DevExpress.XtraGrid.GridControl)sender;

            var task = this.GetTaskFromCursor(grid);

            // A drop outside a data row, such as on the header or the empty area below the rows,
            // ends without action.
            if (task == null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            await this.HandleDragDropAsync(grid, task, e).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ex.ShowWithoutThrowException(base.Application);
        }
    }

    async System.Threading.Tasks.Task HandleDragDropAsync(DevExpress.XtraGrid.GridControl grid, Task sourceTask, DragEventArgs e)
    {
        // A separate object space for this drop; the finally block disposes it on every path.
        var os = base.Application.CreateObjectSpace(typeof(Task));
        IOverlaySplashScreenHandle ovHandle = null;
        List<MailItem> mails = null;

        try
        {
            ovHandle = (this.Application as WinApplication).StartOverlayForm(grid);

            // The mail branch runs only when the drag data offers the "RenPrivateMessages" format;
            // otherwise mails stays null.
            if (e.Data.GetDataPresent("RenPrivateMessages"))
            {
                var targetTask = await os.GetTaskFromSelectedMail().ConfigureAwait(true);

                if (targetTask != null)
                {
                    // The overlay is stopped and disposed before the message box so it does not
                    // cover the question; ovHandle is set to null so the overlay is started again
                    // below.
                    if (targetTask.Oid != sourceTask.Oid)
                    {
                        (this.Application as WinApplication).StopOverlayForm(ovHandle);
                        ovHandle.Dispose();
                        ovHandle = null;

                        var result = $"Es wurde der Vorgang '{targetTask.Subject}' für die E-Mail gefunden. Soll die E-Mail diesem Vorgang zugeordnet werden?".ShowMsgBox(
                                System.Windows.Forms.MessageBoxButtons.YesNo,
                                System.Windows.Forms.MessageBoxIcon.Information);
                        if (result == System.Windows.Forms.DialogResult.Yes)
                        {
                            sourceTask = targetTask;
                        }
                    }
                }

                if (ovHandle == null)
                {
                    ovHandle = (this.Application as WinApplication).StartOverlayForm(grid);
                }

                // Holding Alt, where the drop modifiers allow it, makes the mail read extract
                // attachments.
                var modifiers = DropModifiersWin.From(e);
                var mailSourceFactory = this.Application.ServiceProvider.GetRequiredService<IMailSourceFactory>();

                var mailsFromOL = await  mailSourceFactory.FromOutlookSelection().GetMailsAsync(
                        new MailReadOptions(
                            extractAttachments: modifiers.AltPressedAndAllowed),
                        CancellationToken.None).ConfigureAwait(true);

                mails = [.. mailsFromOL];
            }

            if (ovHandle == null)
            {
                ovHandle = (this.Application as WinApplication).StartOverlayForm(grid);
            }

            // Loads the chosen task, which may have been replaced by the mail's task, into this
            // drop's own object space.
            var localSourceTask = os.GetObject(sourceTask);
            (this.Application as WinApplication).StopOverlayForm(ovHandle);

            DevExpress.ExpressApp.Win.WinWindow firstWindow = this.FrameMain.GetController<MainWinWindowController>()?.Windows
                    .FirstOrDefaultWindowDetailViewFromTaskID(localSourceTask.Oid);

            // If a detail window of this task is already open, the drop goes to that window.
            // Otherwise it runs against this frame, and only a positive result refreshes the list
            // and sends the status mail.
            if (firstWindow.IsNotNull())
            {
                await e.DoDragDrop(firstWindow, null, mails, localSourceTask).ConfigureAwait(true);
            }
            else
            {
                var result = await e.DoDragDrop(base.Frame, null, mails, localSourceTask).ConfigureAwait(true);
                if (result > 0)
                {
                    this.View.Refresh();
                    localSourceTask.SendStatusMailIfNotCurrentUser(base.Application); 
                }
            }
        }
        finally
        {
            if (ovHandle != null)
            {
                (this.Application as WinApplication).StopOverlayForm(ovHandle);
                ovHandle = null;
            }

            if (os != null)
            {
                os.Dispose();
                os = null;
            }
        }
    }

    /// <summary>
    /// Uses the cursor position at drop time rather than the event's coordinates. Focusing the hit
    /// row makes it the current object, which is then returned from the controller's object space.
    /// Returns null when the point is not over a GridView or not in a data row.
    /// </summary>
    Task GetTaskFromCursor(DevExpress.XtraGrid.GridControl grid)
    {
        var mouse = Cursor.Position;

        if (grid?.GetViewAt(grid.PointToClient(mouse)) is not DevExpress.XtraGrid.Views.Grid.GridView view)
        {
            return null;
        }

        GridHitInfo hi = view?.CalcHitInfo(grid.PointToClient(mouse));

        if (hi != null &&
            hi.InDataRow)
        {
            view.BeginSelection();
            view.FocusedRowHandle = hi.RowHandle;
            view.EndSelection();

            return base.ObjectSpace.GetObject<Task>(base.CurrentObject);
        }
        else
        {
            return null;
        }
    }
}
