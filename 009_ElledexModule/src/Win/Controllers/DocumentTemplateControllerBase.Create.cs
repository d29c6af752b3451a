using System;
using System.IO;
using System.Linq;
using DevExpress.Xpo;
using DevExpress.XtraRichEdit;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    public abstract partial class DocumentTemplateControllerBase<TView, TObjectType>
    {
        /// <summary>
        /// Creates a Word document from the template: the template is read from a temporary copy
        /// (the file on the share is never opened), the source object's properties (a task's
        /// followed by its contact's, or the override contact's, and the current user's) become
        /// custom document properties, the subject is stored as title and subject, and the result
        /// is saved in the format of the destination's extension.
        /// </summary>
        private static void CreateWordDocument(XPBaseObject sourceObject, string templatePath, string destinationFilePath, string documentSubject, Contact overrideContact)
        {
            var tempFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(templatePath));
            File.Copy(templatePath, tempFileName, true);
            try
            {
                using var server = new RichEditDocumentServer();
                server.LoadDocumentTemplate(tempFileName, DocumentExtensions.GetDocumentFormat(tempFileName));
                server.Document.BeginUpdate();
                server.Document.SetCustomProperties(sourceObject.GetPropertiesList(overrideContact));
                if (documentSubject.IsNotEmptyOrWhiteSpace())
                {
                    server.Document.DocumentProperties.Title = documentSubject;
                    server.Document.DocumentProperties.Subject = documentSubject;
                }
                server.Document.DocumentProperties.Created = DateTime.Now;
                server.Document.EndUpdate();
                server.SaveDocument(destinationFilePath, DocumentExtensions.GetDocumentFormat(destinationFilePath));
            }
            finally
            {
                try { File.Delete(tempFileName); } catch { }
            }
        }

        /// <summary>
        /// Creates an Excel workbook from the template: in every cell, each placeholder
        /// "{PropertyName}" is replaced by the source object's value (task, contact, user
        /// properties as for Word documents); the workbook is saved to the destination.
        /// </summary>
        private static void CreateExcelDocument(XPBaseObject sourceObject, string templatePath, string destinationFilePath, string documentSubject, Contact overrideContact)
        {
            var properties = sourceObject.GetPropertiesList(overrideContact);
            using var workbook = new DevExpress.Spreadsheet.Workbook();
            workbook.LoadDocument(templatePath);
            foreach (var sheet in workbook.Worksheets)
            {
                foreach (var cell in sheet.Cells.ToArray())
                {
                    if (cell.HasFormula || cell.Value?.Value is not string text || !text.Contains("{"))
                        continue;
                    foreach (var (name, value) in properties)
                        text = text.Replace("{" + name + "}", value ?? string.Empty);
                    cell.Value = text;
                }
            }
            workbook.SaveDocument(destinationFilePath);
        }
    }
}
