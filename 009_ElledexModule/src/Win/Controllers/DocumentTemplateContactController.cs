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

        /// <summary>
        /// Creates a document for the current contact from the chosen template (the item's data is
        /// the template path) in the contact's document folder, named "template_contact_date",
        /// and opens it.
        /// </summary>
        protected override void SingleChoiceAction_Execute(object sender, DevExpress.ExpressApp.Actions.SingleChoiceActionExecuteEventArgs e)
        {
            // Folder items carry no data.
            if (e.SelectedChoiceActionItem?.Data is not string templatePath || CurrentObject is null)
                return;

            var fpo = new FilePathOptions { Contact = CurrentObject };
            fpo.UpdateFilePathOptions(templatePath);
            var destinationFilePath = System.IO.Path.Combine(fpo.DirectoryPath, FilePathOptions.BuildContactDocumentFileName(CurrentObject, templatePath));
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinationFilePath));
            ProcessDocumentCreation(templatePath, destinationFilePath, CurrentObject, null, CurrentObject);
            FileLinkObject.OpenFileWithDefaultProgram(destinationFilePath);
        }

        private void CreateDocumentForCurrentContact(FilePathOptions fpo)
        {
            // Creates the document from fpo for the contact in the current view.
            CreateDocumentWithTaskEntry(fpo, this.CurrentObject);
        }
    }
}
