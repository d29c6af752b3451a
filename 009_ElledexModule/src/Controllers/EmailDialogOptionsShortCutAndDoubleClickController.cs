/*
 * Adjusts the attachment grid of the e-mail dialog. Ctrl+E becomes the shortcut of the dialog's OK
 * action. A click or double click on a row cycles the attachment type from None to File to PDF and
 * back to None, while a click in the type column opens its cell editor instead. The grid handlers
 * are attached in OnViewControlsCreated, once the grid exists, and detached in OnDeactivated.
 */
using Elledex.Extensions;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Actions;
using Elledex.Module.BusinessObjects;
using DevExpress.ExpressApp;
using DevExpress.Utils;
using DevExpress.XtraGrid.Views.Base.ViewInfo;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Grid;
using System;

namespace Elledex.Module.Controllers;

public class EmailDialogOptionsShortCutAndDoubleClickController : EmailDialogOptionsViewController
{
    public EmailDialogOptionsShortCutAndDoubleClickController() : base()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        // Set again on each activation, as the string form of the WinForms Shortcut value.
        DialogOK.Shortcut = System.Windows.Forms.Shortcut.CtrlE.ToString();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        if (View.Editor is GridListEditor gridListEditor)
        {
            // With default double-click processing off, a double click doesn't open the
            // attachment, so only the handler below reacts.
            gridListEditor.ProcessSelectedItemByDoubleClick = false;
            gridListEditor.GridView.DoubleClick += GridView_DoubleClick;
            // The same handler also serves single clicks, so one click already cycles the type.
            gridListEditor.GridView.Click += GridView_DoubleClick;
            gridListEditor.ShowingReadOnlyEditor += ListEditor_ShowingReadOnlyEditor;
        }
    }

    private void ListEditor_ShowingReadOnlyEditor(object? sender, ShowingReadOnlyEditorEventArgs e)
    {
        // Read-only cells never show an editor.
        e.CanShowReadOnlyEditor = false;
    }

    private void GridView_DoubleClick(object? sender, EventArgs e)
    {
        try
        {
            if (sender is XafGridView currentView)
            {
                var attachment = currentView.FocusedRowObject as EmailAttachment;
                // The cast expects mouse event args; any other args throw, and the empty catch
                // below swallows the exception.
                var point = ((System.Windows.Forms.MouseEventArgs)e).Location;
                var hitInfo = currentView.CalcHitInfo(point);
                // Clicks that miss a data cell, or land on a cell button, change nothing.
                if (!hitInfo.IsValid || hitInfo.HitPoint.IsEmpty || !hitInfo.InRowCell || hitInfo.HitTest == GridHitTest.DataCellButton)
                {
                    return;
                }
                // A click in the type column opens its editor, so the type can be picked directly
                // instead of cycled.
                if (hitInfo.Column.FieldName == nameof(EmailAttachment.AttTyp))
                {
                    var mouseArgs = e as DXMouseEventArgs;
                    currentView.ShowEditorByMouse(mouseArgs);
                }
                else if (attachment != null)
                {
                    // Cycle: None to File, File to PDF, PDF to None; any other type stays
                    // unchanged.
                    if (attachment.AttTyp == EmailAttachmentTyp.None)
                    {
                        attachment.AttTyp = EmailAttachmentTyp.File;
                    }
                    else if (attachment.AttTyp == EmailAttachmentTyp.File)
                    {
                        attachment.AttTyp = EmailAttachmentTyp.PDF;
                    }
                    else if (attachment.AttTyp == EmailAttachmentTyp.PDF)
                    {
                        attachment.AttTyp = EmailAttachmentTyp.None;
                    }
                }
            }
        }
        catch { }
    }

    protected override void OnDeactivated()
    {
        // Handlers are only detached when the grid is present.
        if (View.Editor is GridListEditor gridListEditor && gridListEditor.GridView != null)
        {
            gridListEditor.GridView.DoubleClick -= GridView_DoubleClick;
            gridListEditor.GridView.Click -= GridView_DoubleClick;
            gridListEditor.ShowingReadOnlyEditor -= ListEditor_ShowingReadOnlyEditor;
        }
        base.OnDeactivated();
    }
}
