/*
 * Turns the focused row of nested TaskEntry grids into a taller, editable row. ExpandedRow holds
 * the row handle that CalcRowHeight enlarges, and ShowingEditor, Layout and focus changes update
 * it and trigger relayouts. Write permission for the focused row and column is checked through the
 * security strategy and cached, and editors on read-only cells are cancelled. Handlers are
 * attached in OnViewControlsCreated and removed in OnDeactivated. Inside a detail view the Layout
 * event drives expansion; elsewhere SetRowClickEvent replaces focus-change handling with row
 * clicks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class NestedTaskEntryGridBehaviorController: BusinessObjectListViewController<TaskEntry>
{
    public NestedTaskEntryGridBehaviorController()
    {
        // Only list views embedded in another view get this behaviour.
        TargetViewNesting = Nesting.Nested;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
    }

    protected override void OnDeactivated()
    {
        if (_gridView.IsNotNull())
        {
            _gridView.CalcRowHeight -= GridView_CalcRowHeight;
            _gridView.ShowingEditor -= GridView_ShowingEditor;
            _gridView.ShownEditor -= GridView_ShownEditor;
            _gridView.Layout -= GridView_Layout;
            _gridView.FocusedRowObjectChanged -= GridView_FocusedRowObjectChanged;
        }
        base.OnDeactivated();
    }

    protected override async void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        if (View.Editor is GridListEditor editor)
        {
            _gridView = editor.GridView;
            _gridView.CalcRowHeight += GridView_CalcRowHeight;
            _gridView.ShowingEditor += GridView_ShowingEditor;
            _gridView.ShownEditor += GridView_ShownEditor;
            _gridView.FocusedRowObjectChanged += GridView_FocusedRowObjectChanged;
            // Keeping the focused row after data updates keeps FocusedRowHandle, which feeds
            // ExpandedRow, on the same row.
            _gridView.OptionsBehavior.KeepFocusedRowOnUpdate = true;
            // Views whose id ends in _DP get fixed row heights, so CalcRowHeight skips its 75 %
            // cap for them.
            if (View.Id.EndsWith("_DP"))
            {
                _gridView.OptionsView.RowAutoHeight = false;
            }
            _gridView.OptionsBehavior.EditorShowMode = EditorShowMode.Click;
        
            // Matching is by substring, so any field containing "Type", or any nested field under
            // "File.", is locked as well.
            foreach (var column in _gridView.Columns.Where(x => x.FieldName.ContainsAny("CreatedBy", "CreatedOn", "UpdatedBy", "UpdatedOn", "Type", "File.")))
            {
                column.OptionsColumn.ReadOnly = true;
                column.OptionsColumn.AllowEdit = false;
            }

            if (Frame is NestedFrame nestedFrame && nestedFrame.ViewItem?.View.IsOfType<DetailView>() == true)
            {
                _gridView.Layout += GridView_Layout;
            }
            else
            {
                await SetRowClickEvent();
            }
        }
    }

    private GridView _gridView;

    /// <summary>
    /// Guards the ExpandedRow setter against reentry, since LayoutChanged and ShowEditor can raise
    /// events that set it again.
    /// </summary>
    private bool isLocked;
    private bool readOnly;
    /// <summary>
    /// Row handle last seen in ShowingEditor; CheckPermission and the setter compare it with
    /// ExpandedRow.
    /// </summary>
    private int lastShownEditorRowHandle;
    private GridColumn lastCheckedColumn;
    /// <summary>
    /// Lower bound in pixels for the expanded row's height.
    /// </summary>
    private const int minRowHeight = 150;

    private int _ExpandedRow = -2147483647;
    public int ExpandedRow
    {
        get => _ExpandedRow;
        set
        {
            try
            {
                // Repeated values, the value -2147483646, reentrant calls and group rows leave the
                // expansion unchanged.
                if (value.EqualsAny(_ExpandedRow, -2147483646) || isLocked || _gridView.IsGroupRow(value))
                {
                    return;
                }

                isLocked = true;

                _ExpandedRow = value;
                // Permission is refreshed before the relayout, so readOnly already reflects the
                // new row when deciding whether to open an editor.
                CheckPermission();
                _gridView?.LayoutChanged();
                if (!readOnly && lastShownEditorRowHandle != _ExpandedRow)
                {
                    _gridView?.ShowEditor();
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // Unlocking in finally keeps a swallowed error from blocking every later change of
                // the expanded row.
                isLocked = false;
            }
        }
    }

    /// <summary>
    /// Returns true when the focused cell may not be written; rows that are not TaskEntry objects
    /// count as writable.
    /// </summary>
    private bool CheckPermission()
    {
        // The permission result is cached per row and column: it is only recomputed when the
        // expanded row differs from the one last given an editor or the focused column changed.
        if (lastShownEditorRowHandle == ExpandedRow && lastCheckedColumn == _gridView?.FocusedColumn) return readOnly;
        lastCheckedColumn = _gridView?.FocusedColumn;
        if (_gridView?.FocusedRowObject is TaskEntry taskEntry)
        {
            readOnly = !Application.GetSecurityStrategy().CanWrite(ObjectSpace, taskEntry, _gridView.FocusedColumn.FieldName);
        }
        else
        {
            readOnly = false;
        }

        return readOnly;
    }

    /// <summary>
    /// Every focus change relayouts the grid so row heights are recalculated. A freshly created
    /// TaskEntry gets the Text column focused and its editor opened, so the user can type at once.
    /// </summary>
    private void GridView_FocusedRowObjectChanged(object? sender, FocusedRowObjectChangedEventArgs e)
    {
        var gv = sender as GridView;
        gv.LayoutChanged();
        if (e.Row is not TaskEntry te) return;
        if (te.IsNewObject)
        {
            var column = gv.Columns.FirstOrDefault(x => x.FieldName == "Text");
            gv.Focus();
            gv.FocusedColumn = column;
            gv.SelectCell(e.FocusedRowHandle, column);
            gv.ShowEditor();
        }
    }

    /// <summary>
    /// Only a live rich-text editor that still needs focus has its selection cleared, so its
    /// existing text is not left fully selected.
    /// </summary>
    private void GridView_ShownEditor(object? sender, EventArgs e)
    {
        if(((sender as GridView)?.ActiveEditor) is not RichTextEdit contentEdit ||
            contentEdit.IsDisposed ||
            !contentEdit.IsHandleCreated ||
            !contentEdit.IsNeedFocus) return;

        contentEdit.DeselectAll();
    }

    private void GridView_ShowingEditor(object sender, CancelEventArgs e)
    {
        var gv = sender as GridView;
        // Read-only rows get their editor cancelled on every request.
        if (CheckPermission())
        {
            e.Cancel = true;
        }
        // The handle is recorded before ExpandedRow is set, so the setter sees both equal and does
        // not call ShowEditor again from inside this handler.
        lastShownEditorRowHandle = gv.FocusedRowHandle;
        ExpandedRow = gv.FocusedRowHandle;
    }

    /// <summary>
    /// Example: a grid control 800 px high with auto height caps rows at 600 px, and an expanded
    /// row then gets at least 200 px. At 300 px the cap is 225 and a third is 75, below the 150 px
    /// minimum, so the expanded row becomes 150 px. Errors are ignored.
    /// </summary>
    private void GridView_CalcRowHeight(object sender, RowHeightEventArgs e)
    {
        try
        {
            var gv = sender as GridView;
            double height = gv.GridControl.Height;
            if (gv.OptionsView.RowAutoHeight)
            {
                height *= 0.75;
                if (e.RowHeight > height)
                {
                    e.RowHeight = (int)height;
                }
            }

            if (e.RowHandle == ExpandedRow)
            {
                height /= 3;
                if (height < minRowHeight)
                {
                    e.RowHeight = minRowHeight;
                }
                else if (e.RowHeight < height)
                {
                    e.RowHeight = (int)height;
                }
            }
        }
        catch
        {
            // ignored
        }
    }

    private void GridView_Layout(object? sender, EventArgs e)
    {
        try
        {
            // Only real data rows (handle above -1) are expanded on layout.
            if (_gridView.FocusedRowHandle > -1)
            {
                ExpandedRow = _gridView.FocusedRowHandle;
            }
        }
        catch
        {
            // ignored
        }
    }

    private void GridView_RowClick(object? sender, RowClickEventArgs e)
    {
        // Double clicks are left to other handlers; only single clicks force a relayout.
        if (e.Clicks > 1)
        {
            return;
        }

        (sender as GridView)?.LayoutChanged();
    }

    /// <summary>
    /// Outside detail views, focus changes stop driving relayouts and new-row editing and row
    /// clicks take over. The Layout hook is attached only after a one-second delay, and a missing
    /// grid skips all of this.
    /// </summary>
    public async Task SetRowClickEvent()
    {
        if (_gridView.IsNull()) return;

        _gridView.FocusedRowObjectChanged -= GridView_FocusedRowObjectChanged;
        _gridView.RowClick += GridView_RowClick;

        await Task.Delay(1000);
        _gridView.Layout += GridView_Layout;
    }
}
