using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.Editors;

namespace Elledex.Extensions;

/// <summary>
/// Behaviour helpers for XAF list views shown in WinForms grids.
/// </summary>
public static class ViewExtensions
{
    /// <summary>
    /// Runs <paramref name="onRowDoubleClick"/> when a row of the list's grid is double-clicked
    /// (e.g. to accept a picker dialog). Does nothing when the list is not shown in a grid or its
    /// controls are not created yet.
    /// </summary>
    public static void UseRowDoubleClick(this ListView listView, Action onRowDoubleClick)
    {
        if (onRowDoubleClick is null || listView?.Editor is not GridListEditor editor || editor.GridView is null)
            return;

        var gridView = editor.GridView;
        gridView.DoubleClick += (sender, e) =>
        {
            // A double-click on the header or empty space leaves no focused data row.
            if (gridView.FocusedRowHandle >= 0)
                onRowDoubleClick();
        };
    }
}
