using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid;
using Elledex.Module.BusinessObjects;

namespace Elledex.Extensions;

/// <summary>
/// Access to the entries list (Task.Entries) of a task detail view and to the grids of list views.
/// </summary>
public static class XafViewExtensions
{
    /// <summary>
    /// The list property editor of Task.Entries in the detail view; null for other views.
    /// </summary>
    public static ListPropertyEditor GetTaskEntriesListPropertyEditorFromDetailView(this View view)
        => (view as DetailView)?.GetItems<ListPropertyEditor>()
            .FirstOrDefault(x => x.PropertyName == nameof(Task.Entries));

    /// <summary>The grid view of a list view shown by the grid list editor; null otherwise.</summary>
    public static GridView TryGetGridView(this View view)
        => ((view as ListView)?.Editor as GridListEditor)?.GridView;

    /// <summary>The grid of the entries list in the window's task detail view; null otherwise.</summary>
    public static GridView GetTaskEntriesGridViewFromWindow(this WinWindow window)
        => window?.View.GetTaskEntriesListPropertyEditorFromDetailView()?.ListView.TryGetGridView();

    /// <summary>
    /// Reloads the entries list of the frame's task detail view, so entries added in the object
    /// space appear.
    /// </summary>
    public static void RefreshTaskEntriesCollection(this Frame frame)
    {
        var listView = frame?.View.GetTaskEntriesListPropertyEditorFromDetailView()?.ListView;
        listView?.CollectionSource?.Reload();
    }
}
