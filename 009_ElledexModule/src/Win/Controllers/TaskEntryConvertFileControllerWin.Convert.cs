using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.Compression;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Pdf;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Helpers;
using Elledex.Module.Win.Extensions;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// The conversions work on the files of the selected entries; each result is a temporary file
    /// that is filed into the task as a new document entry (moved there, with the usual file path
    /// dialog).
    /// </summary>
    public partial class TaskEntryConvertFileControllerWin
    {
        /// <summary>The existing files of the selected entries, in selection order, each once.</summary>
        private List<(TaskEntry Entry, string Path)> GetSelectedFiles()
        {
            return View.SelectedObjects.Cast<object>().OfType<TaskEntry>()
                .Select(x => (Entry: x, Path: x.FilePath))
                .Where(x => x.Path.IsNotEmptyOrWhiteSpace() && File.Exists(x.Path))
                .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        private Task GetTask()
        {
            var task = (View as ObjectView)?.GetCurrentTask();
            if (task is null)
                throw new UserFriendlyException("Es ist kein Vorgang geöffnet, dem die Datei zugeordnet werden kann.");
            return task;
        }

        /// <summary>
        /// Converts each selected file to PDF (PDF files and types that cannot be converted are
        /// skipped) and files each PDF as a new entry with the subject of its source entry.
        /// </summary>
        private async void ConvertToPDF_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            try
            {
                var task = GetTask();
                foreach (var (entry, path) in GetSelectedFiles())
                {
                    var pdf = PDFConverter.ConvertDocumentToPdf(path);
                    if (string.Equals(pdf, path, StringComparison.OrdinalIgnoreCase))
                        continue;
                    await task.CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(Frame, pdf, e, subject: entry.Subject ?? Path.GetFileNameWithoutExtension(path), deleteFileAfterAdding: true);
                }
            }
            catch (Exception ex)
            {
                ex.ShowWithoutThrowException(Application, "Die Datei(en) konnten nicht in PDF umgewandelt werden.");
            }
        }

        /// <summary>
        /// Converts the selected files to PDF and joins them in selection order into one PDF,
        /// which is filed as a new entry. Files that cannot be converted are left out.
        /// </summary>
        private async void MergeToPDF_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            try
            {
                var task = GetTask();
                var pdfs = GetSelectedFiles()
                    .Select(x => PDFConverter.ConvertDocumentToPdf(x.Path))
                    .Where(x => string.Equals(Path.GetExtension(x), ".pdf", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (pdfs.Count == 0)
                    return;

                var target = FileExtensions.GetTempFileNameInDirectory($"{task.Subject.IfEmpty("Dokumente").ReplaceInvalidFileNameChars()}.pdf");
                using (var processor = new PdfDocumentProcessor())
                {
                    processor.CreateEmptyDocument(target);
                    foreach (var pdf in pdfs)
                        processor.AppendDocument(pdf);
                    processor.SaveDocument(target);
                }
                await task.CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(Frame, target, e, subject: Path.GetFileNameWithoutExtension(target), deleteFileAfterAdding: true);
            }
            catch (Exception ex)
            {
                ex.ShowWithoutThrowException(Application, "Die Datei(en) konnten nicht zu einer PDF zusammengeführt werden.");
            }
        }

        /// <summary>
        /// Packs the selected files into one ZIP archive, which is filed as a new entry.
        /// </summary>
        private async void MergeToZIP_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
        {
            try
            {
                var task = GetTask();
                var files = GetSelectedFiles();
                if (files.Count == 0)
                    return;

                var target = FileExtensions.GetTempFileNameInDirectory($"{task.Subject.IfEmpty("Dokumente").ReplaceInvalidFileNameChars()}.zip");
                using (var archive = new ZipArchive())
                {
                    foreach (var (_, path) in files)
                        archive.AddFile(path, "/");
                    archive.Save(target);
                }
                await task.CreateOrMoveDocumentTaskEntryWithDialogAndViewRefresh(Frame, target, e, subject: Path.GetFileNameWithoutExtension(target), deleteFileAfterAdding: true);
            }
            catch (Exception ex)
            {
                ex.ShowWithoutThrowException(Application, "Die Datei(en) konnten nicht zu einer ZIP-Datei zusammengeführt werden.");
            }
        }
    }
}
