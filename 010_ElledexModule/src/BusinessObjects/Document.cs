/*
 * A stored document entry linked to a file, with a subject and a Type that classifies the file.
 * New entries start as a generic Document. Each time the base class reports a file name change,
 * Type is recomputed from the file's extension, which overwrites any value set by hand.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects;

[ImageName("new")]
[XafDisplayName("Dokument")]
public class Document : FileLinkObject
{
    private EntryType _type;
    private string? _subject;

    public Document(Session session) : base(session) { }

    public override void AfterConstruction()
    {
        base.AfterConstruction();
        Type = EntryType.Document;
    }

    [XafDisplayName("Typ")]
    public EntryType Type
    {
        get => _type;
        set => SetPropertyValue(nameof(Type), ref _type, value);
    }

    [XafDisplayName("Betreff")]
    [Size(1000)]
    public string? Subject
    {
        get => _subject;
        set => SetPropertyValue(nameof(Subject), ref _subject, value);
    }

    protected override void OnFileNameChanged()
    {
        // When FileName.IsEmpty() holds, the current Type is kept.
        if (FileName.IsEmpty()) return;

        // The extension is lowercased and its dot removed before matching. For example,
        // "Offer.XLSX" gives ".XLSX", then "xlsx", then Excel, and a name without an extension
        // gives "", then Document.
        switch (Path.GetExtension(FileName).ToLower().Replace(".", ""))
        {
            case "xltx":
            case "xlsx":
            case "xltm":
            case "xlsm":
            case "xlt":
            case "xls":
                Type = EntryType.Excel;
                break;
            case "dotm":
            case "docm":
            case "dotx":
            case "docx":
            case "dot":
            case "doc":
                Type = EntryType.Word;
                break;
            case "pdf":
                Type = EntryType.Pdf;
                break;
            case "msg":
                Type = EntryType.Email;
                break;
            case "dss":
            case "wav":
            case "mp3":
            case "ds2":
                Type = EntryType.Recorder;
                break;
            // Any unmatched extension resets Type to Document, so renaming "a.pdf" to "a.txt"
            // drops the Pdf type.
            default:
                Type = EntryType.Document;
                break;
        }
    }
}
