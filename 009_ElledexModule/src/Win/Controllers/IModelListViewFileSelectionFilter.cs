/*
 * Adds a FileSelectionFilter string to the list view model node.
 */
using DevExpress.ExpressApp.Model;

namespace Elledex.Module.Win.Controllers {
    public interface IModelListViewFileSelectionFilter : IModelListView {
        string FileSelectionFilter { get; set; }
    }
}
