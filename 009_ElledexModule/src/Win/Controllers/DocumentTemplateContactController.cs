using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Creates documents for a Contact from the templates provided by the base class.
    /// </summary>
    public class DocumentTemplateContactController : DocumentTemplateControllerBase<ObjectView, Contact>
    {
        public DocumentTemplateContactController()
        {
        }

        private void vh(FilePathOptions fpo)
        {
            // Creates the document from fpo for the contact in the current view.
            CreateDocumentWithTaskEntry(fpo, this.CurrentObject);
        }
    }
}
