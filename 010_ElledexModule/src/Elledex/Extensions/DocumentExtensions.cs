/*
 * Merges signature files into a DevExpress rich-edit document, maps Word template and document
 * extensions to file names and DocumentFormat values, and writes custom document properties.
 * AddSignatures fills a {Signatures} placeholder when one exists, otherwise appends at the
 * selection. The FileInfo and XPO overloads delegate to the string and tuple overloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CompuMaster.PGK.Extensions;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.Xpo;

namespace Elledex.Extensions;

public static class DocumentExtensions
{

    public static void AddSignatures(this Document doc, string[] files)
    {
        const string portionToFind = "{Signatures}";

        // Inserts the files in order at the selection end; with themeFromFirstDoc the first file
        // is loaded as the whole document instead, so its formatting becomes the base.
        void DoWork(bool themeFromFirstDoc = false)
        {
            if (!files.Any())
                return;
            var themeHasBeenTaken = false;
            // Length above 1 counts as existing content that loading would discard, so the option
            // is dropped and every file is inserted.
            if (themeFromFirstDoc && doc.Length > 1) // Wird nicht verwendet, wenn es sich nicht um ein neu angelegtes Dokument han.
                themeFromFirstDoc = false;
            if (themeFromFirstDoc)
                doc.LoadDocument(files.First()); // Themes are not set in case of existing documents
            foreach (var file in files)
            {
                // The flag makes only the first occurrence of the first path skip insertion, as it
                // is already loaded; a later repeat of that path is still inserted.
                if (themeFromFirstDoc && !themeHasBeenTaken && file == files.First()) // Nicht noch ein mal das gleiche Dokument einfuegen -> in diesem Fall die Themes-Einstellung aufheben
                {
                    themeHasBeenTaken = true;
                }
                else
                {
                    // Up to ten attempts per file; each exception goes to Save and the attempt
                    // repeats, and after ten failures the file is left out.
                    for (int loopCount = 1; loopCount <= 10; loopCount++)
                    {
                        try
                        {
                            var inserted = doc.InsertDocumentContent(doc.Selection.End, file);
                            var separator = doc.Paragraphs.Insert(inserted.End);
                            // Collapsing the selection past the new paragraph puts the next file
                            // below this one.
                            doc.Selection = doc.CreateRange(separator.Range.End, 0);
                        }
                        catch (Exception ex)
                        {
                            ex.Save("", false, false);
                            continue;
                        }

                        break;
                    }
                }
            }
        }

        // Only the first match is used; it is emptied and selected so the files go where the
        // placeholder stood.
        var found = doc.FindAll(portionToFind, SearchOptions.None).FirstOrDefault();
        if (found != null)
        {
            doc.Replace(found, "");
            doc.Selection = found;
            DoWork();
        }
        else
            DoWork(true);
    }

    /// <summary>
    /// E.g. C:\T\Letter.dotx gives Letter.docx; other extensions keep the file name unchanged.
    /// </summary>
    public static string GetDocumentFileNameFromTemplate(string templatePath)
    {
        var ext = Path.GetExtension(templatePath);
        if (ext is not null && ext.EquivalentTo(".dot"))
            return Path.ChangeExtension(Path.GetFileName(templatePath), "doc");
        else if (ext is not null && ext.EquivalentTo(".dotm"))
            return Path.ChangeExtension(Path.GetFileName(templatePath), "docm");
        else if (ext is not null && ext.EquivalentTo(".dotx"))
            return Path.ChangeExtension(Path.GetFileName(templatePath), "docx");
        else
            return Path.GetFileName(templatePath);
    }

    public static DocumentFormat GetDocumentFormat(this FileInfo fileInfo)
    {
        return GetDocumentFormat(fileInfo.FullName);
    }

    public static DocumentFormat GetDocumentFormat(string documentFileName)
    {
        // Lowercasing makes .DOCX yield OpenXml too; .htm and .html both give Html, unknown
        // extensions Undefined.
        switch (Path.GetExtension(documentFileName).IfEmpty("").ToLower())
        {
            case ".dot":
                return DocumentFormat.Dot;
            case ".dotm":
                return DocumentFormat.Dotm;
            case ".dotx":
                return DocumentFormat.Dotx;
            case ".doc":
                return DocumentFormat.Doc;
            case ".docm":
                return DocumentFormat.Docm;
            case ".docx":
                return DocumentFormat.OpenXml;
            case ".rtf":
                return DocumentFormat.Rtf;
            case ".htm":
                return DocumentFormat.Html;
            case ".txt":
                return DocumentFormat.PlainText;
            case ".html":
                return DocumentFormat.Html;
            case ".mht":
                return DocumentFormat.Mht;
            case ".odt":
                return DocumentFormat.Odt;
            default:
                return DocumentFormat.Undefined;
        }
    }

    /// <summary>
    /// A repeated name keeps its last value; fields are updated once after all writes.
    /// </summary>
    public static void SetCustomProperties(this Document doc, IEnumerable<(string, string?)> props)
    {
        foreach (var prop in props)
        {
            doc.CustomProperties[prop.Item1] = prop.Item2;
        }

        doc.UpdateAllFields();
    }

    public static void SetCustomProperties(this Document doc, XPBaseObject obj)
    {
        doc.SetCustomProperties(obj.GetPropertiesList(null));
    }
}
