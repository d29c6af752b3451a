/*
 * Records the captions and field names of a grid list view's visible columns each time its filter
 * editor is created. It hooks FilterEditorCreated when the view controls exist, unhooks it on
 * deactivation, and writes the names to the shared AiFilterContext.VisibleColumns.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Module.Win.Helpers;

namespace Elledex.Module.Win.Controllers;

/// <summary>
/// Erfasst sichtbare Spaltencaptions und FieldNames aus dem GridView (nur XAF.Win).
/// </summary>
public class ListViewAiFilterContextController : ViewController<ListView>
{
    private GridView? gridView;
    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        // List views not backed by a GridListEditor with a GridView are ignored, and no handler is
        // attached.
        if (View.Editor is not GridListEditor {GridView: GridView gv})
            return;

        gridView = gv;
        gridView.FilterEditorCreated += GridView_FilterEditorCreated;
    }

    protected override void OnDeactivated()
    {
        if (gridView != null)
        {
            gridView.FilterEditorCreated -= GridView_FilterEditorCreated;
            gridView = null;
        }
        base.OnDeactivated();
    }

    private void GridView_FilterEditorCreated(object sender, FilterControlEventArgs e)
    {
        if (sender is not GridView gridView) return;

        // Case-insensitive set, so a caption equal to a field name except for case is stored once;
        // empty field names are skipped.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var col in gridView.VisibleColumns)
        {
            names.Add(col.GetCaption());
            if (!string.IsNullOrEmpty(col.FieldName))
                names.Add(col.FieldName);
        }

        AiFilterContext.VisibleColumns = names;
    }
}
