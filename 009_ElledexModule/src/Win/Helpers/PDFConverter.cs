/*
 * Converts each given file to PDF through the module-level converter and appends the results into
 * one temporary PDF. It also reports whether any non-PDF input stayed unconverted.
 */
using Elledex.Module.BusinessObjects;
using Elledex.Module.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Pdf;
using DevExpress.Pdf.Native;
using Elledex.Extensions;
using DevExpress.ExpressApp;
using System.Runtime.InteropServices.ComTypes;

namespace Elledex.Module.Win.Helpers
{
    public static class PDFConverter
    {
        public static (string data, bool showNoPdfError) MergeDocumentsToPdf(string[] docPath, bool toPDFA = false)
        {
            bool showPdfMessage = false;
            List<string> paths = [];

            // The colons of the short time are replaced because Windows file names cannot contain
            // them.
            string tempfile = (Elledex.Extensions.FileExtensions.GetTempFileNameInDirectory("Zusammenstellung" + DateTime.Now.ToShortTimeString().Replace(":", "-") + ".pdf"));

            foreach (string doc in docPath)
            {
                string r = Elledex.Module.Helpers.PDFConverter.ConvertDocumentToPdf(doc, toPDFA);
                // A result equal to the input path for a file that does not end in "pdf" counts as
                // a failed conversion: it is skipped and sets the message flag. Inputs that end in
                // "pdf" are kept.
                if (r == doc&!(doc.ToLower().EndsWith("pdf")))
                    showPdfMessage = true;
                else
                    paths.Add(r);
            }
            // When nothing is left to merge, no file is written and the data part is null.
            if (paths.Count<1)
                return(null, false);
            using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
            {
                processor.CreateEmptyDocument(tempfile);
                paths.ForEach(f => { processor.AppendDocument(f); });
                processor.SaveDocument(tempfile, true);
            }

            return (tempfile, showPdfMessage);
        }
    }
}
