/*
 * Replaces the window status bar text of root list views shown in a grid with item counts: total,
 * filtered and selected. A grid helper reports selection and row-count changes. Each report
 * refreshes the stored counts and asks the window template controller to rebuild the status
 * messages, and this controller fills those messages from the counts. The helper is created once
 * the view's controls exist and recreated when the view changes.
 */
namespace Elledex.Module.Controllers;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

using Elledex.Extensions;

using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win;

public class UpdateWindowStatusMessagesController : ViewController<ListView>
{
    private WindowTemplateController windowTemplateController;
    /// <summary>
    /// These counts are cached between the grid events and the status-message event that reads
    /// them; FilterdRowsCount stays 0 when no filter narrows the list.
    /// </summary>
    private int RowCount;
    private int FilterdRowsCount;
    private int SelectedRowsCount;
    private GridView _gridView;
    private RxGridViewHelper rxGridViewHelper;
    private const string STR_Items = "Elemente", STR_FilteredItems = "Gefiltert", STR_SelectedItems = "Markiert";

    public UpdateWindowStatusMessagesController()
    {
        this.TargetViewNesting = DevExpress.ExpressApp.Nesting.Root;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        this.windowTemplateController = Frame.GetController<WindowTemplateController>();
        if (this.windowTemplateController != null)
        {
            this.windowTemplateController.CustomizeWindowStatusMessages += windowTemplateController_CustomizeWindowStatusMessages;
        }
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        InitGridView();
    }

    /// <summary>
    /// The old helper is disposed before the base call so events from the previous grid stop; a new
    /// helper is then built for the new editor's grid.
    /// </summary>
    protected override void OnViewChanged()
    {
        DisposeGridViewHelper();
        base.OnViewChanged();
        InitGridView();
    }

    protected override void OnDeactivated()
    {
        DisposeGridViewHelper();
        if (this.windowTemplateController != null)
        {
            this.windowTemplateController.CustomizeWindowStatusMessages -= windowTemplateController_CustomizeWindowStatusMessages;
            // After unhooking, the status message is rebuilt so the window no longer shows this
            // controller's counts.
            this.windowTemplateController.UpdateWindowStatusMessage();
        }
        base.OnDeactivated();
    }

    private void DisposeGridViewHelper()
    {
        rxGridViewHelper?.Dispose();
        _gridView = null;
    }

    private void InitGridView()
    {
        // This is null when the view has no editor or its editor is not a grid list editor. In
        // that case no helper is created and the counts keep their last values.
        _gridView = (View?.Editor as GridListEditor)?.GridView;
        if (_gridView.IsNotNull())
        {
            rxGridViewHelper = new RxGridViewHelper();

            rxGridViewHelper.RegisterSelectionChangedEvent(_gridView);
            rxGridViewHelper.SetSelectionChangedEventAction(x => SetRowCounts(x));
            rxGridViewHelper.RegisterRowCountChangedEvent(_gridView);
            rxGridViewHelper.SetRowCountChangedEventAction(x => SetRowCounts(x));
        }
    }

    private void SetRowCounts(ColumnView columnView)
    {
        // The total comes from the collection source and the filtered value from the rows the grid
        // currently shows. Example: 120 objects with a filter leaving 30 shows "Gefiltert: 30";
        // with no filter both are 120, so the filtered count is zeroed and not shown.
        RowCount = View.CollectionSource.GetCount();
        FilterdRowsCount = columnView.DataRowCount;
        SelectedRowsCount = columnView.SelectedRowsCount;
        if (RowCount == FilterdRowsCount)
        {
            FilterdRowsCount = 0;
        }
        this.windowTemplateController.UpdateWindowStatusMessage();
    }

    private void windowTemplateController_CustomizeWindowStatusMessages(object sender, CustomizeWindowStatusMessagesEventArgs e)
    {
        if (this.View.Editor is GridListEditor)
        {
            // Default messages are cleared so only the counts appear. A single selected row is not
            // reported, only selections of two or more.
            e.StatusMessages.Clear();

            e.StatusMessages.Add($"| {STR_Items}: {RowCount}");
            if (FilterdRowsCount > 0)
            {
                e.StatusMessages.Add($"| {STR_FilteredItems}: {FilterdRowsCount}");
            }
            if (SelectedRowsCount > 1)
            {
                e.StatusMessages.Add($"| {STR_SelectedItems}: {SelectedRowsCount}");
            }
        }
    }
}
