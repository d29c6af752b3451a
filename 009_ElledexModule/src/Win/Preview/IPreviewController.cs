/*
 * A controller that can display a given TaskEntry as a preview.
 */
using DevExpress.ExpressApp;

namespace Elledex.Module.Win.Preview {
    public interface IPreviewController {
        void SetPreview(BusinessObjects.TaskEntry entry);
    }
}
