/*
 * Applies shared display options to grid-based list views once their controls exist. The options
 * cover row appearance, find-panel search across all columns, and filtering on a "Text" column
 * when one is present. The step also widens a "Description" column that still has width 70, turns
 * off automatic column sizing and keeps grouped columns visible.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;
using Elledex.Extensions;
using OutlookApi;

namespace Elledex.Module.Win.Controllers;

public class GridCommonOptionsController : ViewController<ListView>
{
    public GridCommonOptionsController()
    {
    }

    protected override void OnActivated()
    {
        base.OnActivated();

    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();

        // Only grid list editors are configured; any other editor leaves the view untouched.
        if (View.Editor is not GridListEditor gridListEditor) return;

        GridView gridView = gridListEditor.GridView;

        gridView.LoadRowAppearance();

        var TextColumn = gridView.Columns.FirstOrDefault(x => x.FieldName.Equals("Text"));
        if (TextColumn.IsNotNull())
        {
            // "*" makes the find panel search every column; this is set only when a Text column
            // exists.
            gridView.OptionsFind.FindFilterColumns = "*";
            TextColumn.OptionsFilter.AllowAutoFilter = true;
            TextColumn.OptionsFilter.AllowFilter = true;
        }

        var DescriptionColumn = gridView.Columns.FirstOrDefault(x => x.FieldName.Equals("Description"));
        // Only a width of exactly 70 is replaced with 500, so any other width, e.g. 120, stays as
        // it is.
        if (DescriptionColumn.IsNotNull() && DescriptionColumn.Width == 70)
        {
            DescriptionColumn.Width = 500;
        }

        // With auto width off, columns keep their set widths, such as the 500 for Description,
        // instead of being squeezed to fit the grid.
        gridView.OptionsView.ColumnAutoWidth = false;
        gridView.OptionsView.ShowGroupedColumns = true;

    }
}
