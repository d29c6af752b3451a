/*
 * Word helpers that open a file or create a document from a template, with a retry loop until Word
 * returns a document. Other helpers derive the mail-merge type and save format from a template's
 * name, and one brings Word to the front.
 */
using System.Diagnostics;
using Elledex.Extensions;
using NetOffice.Exceptions;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;

namespace Elledex.Module.Win.Extensions;

public static class OfficeExtensions
{
    public static NetOffice.WordApi.Document GetDocument(this NetOffice.WordApi.Application app, string filePath)
    {
        NetOffice.WordApi.Document doc = null;

        var isTemplate = filePath.IsNotEmptyOrWhiteSpace()
                        && filePath.IsExtensionAny([".DOT", ".DOTM", ".DOTX"]);

        // Attempts come roughly every 200 ms until 3000 ms have passed, so there are at most about
        // 15 attempts.
        var sw = Stopwatch.StartNew();

        // Word liefert nicht immer sofort ein Dokument zurück, deshalb die Schleife bis zum Timeout.
        do
        {
            // Vorlage: neues Dokument daraus erzeugen, sonst die Datei öffnen.
            doc = isTemplate
                  ? app.Documents.Add(filePath)
                  : app.Documents.Open(filePath);

            if (doc.IsNotNull())
            {
                return doc;
            }

            // Kurz warten und erneut versuchen.
            Thread.Sleep(200);

        } while (doc.IsNull() && sw.ElapsedMilliseconds < 3000);

        // Exceptions from Open or Add are not caught, so they leave at once without a retry.
        throw new AvailabilityException("Die Vorlage '" + filePath + "' konnte nicht geladen werden!");
    }


    public static WdMailMergeMainDocType GetMailMergeMainDocType(string templatePath)
    {
        var fileName = Path.GetFileName(templatePath);

        // Substrings are checked in order and the first match wins. For example, "mailliste.dotx"
        // contains "mail", so it becomes wdEMail before "iste" is tested.
        return (fileName != null)
               ? fileName.ContainsEquivalenceTo("mail")
                 ? WdMailMergeMainDocType.wdEMail
                 : fileName.ContainsEquivalenceTo("iste")
                   ? WdMailMergeMainDocType.wdDirectory
                   : fileName.ContainsEquivalenceTo("etikett")
                     ? WdMailMergeMainDocType.wdMailingLabels
                     : fileName.ContainsEquivalenceTo("umschl")
                       ? WdMailMergeMainDocType.wdEnvelopes
                       : WdMailMergeMainDocType.wdFormLetters
               : WdMailMergeMainDocType.wdFormLetters;
    }

    public static WdSaveFormat GetSaveFormat(string templatePath)
    {
        var extention = Path.GetExtension(templatePath);

        // .dotx, other extensions and a missing extension all fall to the default format.
        return (extention != null)
               ? extention.EquivalentTo(".dot")
                 ? WdSaveFormat.wdFormatDocument
                 : extention.EquivalentTo(".dotm")
                   ? WdSaveFormat.wdFormatXMLDocumentMacroEnabled
                   : WdSaveFormat.wdFormatDocumentDefault
               : WdSaveFormat.wdFormatDocumentDefault;
    }

    public static void Show(this NetOffice.WordApi.Application wordApp)
    {
        // Visible is set before Activate so that the window exists when it is brought to the
        // front.
        wordApp.Visible = true;
        wordApp.Activate();
    }
    public static void Show(this NetOffice.WordApi.Document doc) => doc.Application.Show();
}
