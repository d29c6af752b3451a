// Stand-in for NetOffice Word enums (NetOffice.WordApi.Enums): only the enums Elledex uses, with Word's numbers.
namespace NetOffice.WordApi.Enums
{
    public enum WdMailMergeMainDocType
    {
        wdNotAMergeDocument = -1,
        wdFormLetters = 0,
        wdMailingLabels = 1,
        wdEnvelopes = 2,
        wdCatalog = 3,
        wdEMail = 4,
        wdFax = 5,
        wdDirectory = 3
    }

    public enum WdSaveFormat
    {
        wdFormatDocument = 0,
        wdFormatText = 2,
        wdFormatXMLDocument = 12,
        wdFormatXMLDocumentMacroEnabled = 13,
        wdFormatDocumentDefault = 16
    }

    /// <summary>
    /// Only some of Word's colour indexes are listed; Word's enum defines more.
    /// </summary>
    public enum WdColorIndex
    {
        wdAuto = 0,
        wdBlack = 1,
        wdBlue = 2,
        wdRed = 6,
        wdWhite = 8
    }

    public enum WdConstants
    {
        wdUndefined = 9999999,
        wdToggle = 9999998
    }
}
