/*
 * Converts documents, plain text, HTML and images to PDF using DevExpress document servers.
 * ConvertDocumentToPdf chooses a converter from the file extension and builds a temporary output
 * path. Each private converter writes the PDF there, as PDF/A-3a when requested, and returns that
 * path. If conversion throws, it returns the input path instead, so callers get either a PDF or
 * the untouched source. ConvertMhtmlToPdf writes to a path the caller gives, with fixed PDF/A-3a
 * settings, and lets exceptions propagate.
 */
using System;
using System.Linq;
using DevExpress.Docs;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.Office;
using DevExpress.Spreadsheet;

namespace Elledex.Module.Helpers
{
    public static class PDFConverter
    {
        private static string ConvertWordToPdf(string docPath, string tmpPath, bool toPDFA = false)
        {
            try
            {
                using (var server = new RichEditDocumentServer())
                {
                    server.LoadDocument(docPath);
                    // Only the first section is switched to A4, and its page and margins are the
                    // reference for the image scaling below.
                    server.Document.Sections[0].Page.PaperKind = DXPaperKind.A4;
                    DocumentImageCollection images = server.Document.Images;
                    Section section = server.Document.Sections[0];
                    for (int imageIndex = 0; imageIndex <= images.Count - 1; imageIndex++)
                    {
                        DocumentImage image = images[imageIndex];
                        // The scale is the smaller of the width and height ratios between the
                        // first section's printable area and the image's original size. Example: a
                        // printable area of 9000 by 13000 units and an image of 18000 by 13000
                        // gives min(0.5, 1.0) = 0.5.
                        double scale = Math.Min((section.Page.Width - section.Margins.Right - section.Margins.Left) / image.OriginalSize.Width,
                            (section.Page.Height - section.Margins.Top - section.Margins.Bottom) / image.OriginalSize.Height);
                        // Images are only shrunk, never enlarged, and X and Y get the same factor
                        // so the aspect ratio is kept.
                        if (scale < 1)
                        {
                            image.ScaleX = (float)scale;
                            image.ScaleY = (float)scale;
                        }
                    }
                    var pdfOptions = new DevExpress.XtraPrinting.PdfExportOptions();
                    if (toPDFA) pdfOptions.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3a;
                    server.ExportToPdf(tmpPath, pdfOptions);
                }
                return tmpPath;
            }
            catch
            {
                // Any failure returns the source path, so the caller receives the original file
                // instead of a PDF.
                return docPath;
            }
        }

        private static string ConvertPictureToPdf(string docPath, string tmpPath, bool toPDFA = false)
        {
            try
            {
                using (var server = new RichEditDocumentServer())
                {
                    var image = server.Document.Images.Append(DocumentImageSource.FromFile(docPath));
                    // The page is sized to the image plus the margins, so the whole picture fits
                    // on one page without scaling.
                    server.Document.Sections[0].Page.Width = image.Size.Width + server.Document.Sections[0].Margins.Right + server.Document.Sections[0].Margins.Left;
                    server.Document.Sections[0].Page.Height = image.Size.Height + server.Document.Sections[0].Margins.Top + server.Document.Sections[0].Margins.Bottom;
                    using (var stream = new System.IO.FileStream(tmpPath, System.IO.FileMode.OpenOrCreate))
                    {
                        var pdfOpts = new DevExpress.XtraPrinting.PdfExportOptions();
                        if (toPDFA) pdfOpts.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3a;
                        server.ExportToPdf(stream, pdfOpts);
                    }
                }
                return tmpPath;
            }
            catch {
                return docPath;
            }
        }

        private static string ConvertExcelToPdf(string docpath, string tmpPath, bool toPDFA = false)
        {
            try
            {
                var wbServer = new DevExpress.Spreadsheet.Workbook();
                // A chart image service is registered before loading, so charts in the workbook
                // can be drawn during export.
                wbServer.AddService(typeof(DevExpress.XtraSpreadsheet.Services.IChartImageService), new DevExpress.XtraSpreadsheet.Services.Implementation.ChartImageService());
                wbServer.LoadDocument(docpath);

                DevExpress.XtraPrinting.PdfExportOptions pdfOptions = null;
                if (toPDFA)
                {
                    pdfOptions = new DevExpress.XtraPrinting.PdfExportOptions();
                    pdfOptions.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3a;
                    // PDF/A-3a is requested only when toPDFA is set; otherwise the default export
                    // options are used.
                    wbServer.ExportToPdf(tmpPath, pdfOptions);
                    return tmpPath;
                }
                else
                {
                    wbServer.ExportToPdf(tmpPath);
                    return tmpPath;
                }
            }
            catch
            {
                return docpath;
            }
        }


        public static string ConvertDocumentToPdf(string docPath, bool toPDFA = false)
        {
            // The extension is lower-cased and has no dot; for example "Report.XLSX" gives "xlsx".
            string extension = System.IO.Path.GetExtension(docPath).Replace(".", "").ToLower();
            // The temporary PDF path is derived from the source file name with the extension
            // changed to pdf, and it is computed even when no conversion happens.
            string tmpPath = System.IO.Path.ChangeExtension(Elledex.Extensions.FileExtensions.GetTempFileNameInDirectory(System.IO.Path.GetFileName(docPath)), "pdf");

            // The checks run in order and the first hit decides; PDFs, messages, presentations and
            // unrecognised types come back as the input path.
            if (extension.ContainsAny(new[] { "pdf" })) return docPath;
            if (extension.ContainsAny(new[] { "doc", "rtf", "txt", "log", "html", "pdf" })) return ConvertWordToPdf(docPath, tmpPath, toPDFA);
            if (extension.ContainsAny(new[] { "xls", "xlt", "csv" })) return ConvertExcelToPdf(docPath, tmpPath, toPDFA);
            else if (extension.Contains("msg")) return docPath;
            else if (extension.ContainsAny(new[] { "ppt", "pps" })) return docPath;
            else if (extension.ContainsAny(new[] { "bmp", "jpg", "jpeg", "png" })) return ConvertPictureToPdf(docPath, tmpPath, toPDFA);
            else return docPath;
        }


        public static void ConvertMhtmlToPdf(string sourcePath, string destinationPath, string subject)
        {
            // Load the MHTML file and convert it to a PDF using RichEditDocumentServer.
            using (RichEditDocumentServer server = new RichEditDocumentServer())
            {
                server.LoadDocument(sourcePath);
                // 1. Create a PDF options object.
                DevExpress.XtraPrinting.PdfExportOptions options = new DevExpress.XtraPrinting.PdfExportOptions();
                options.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3a;
                options.DocumentOptions.Application = "Outlook Elledex";
                options.DocumentOptions.Subject = subject;
                options.DocumentOptions.Title = subject;
                options.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Highest;
                // 2. Export to pdf
                server.ExportToPdf(destinationPath, options);
            }
        }
    }
}
