using NetOffice.OutlookApi;
using OlMailItem = NetOffice.OutlookApi.MailItem;

namespace Elledex.Mapi;

public static partial class OutlookExtensions
{
    /// <summary>
    /// The Word document that edits the mail's body in its inspector, or null when the mail has no
    /// Word editor or the inspector cannot be reached; callers then write the body directly.
    /// </summary>
    public static NetOffice.WordApi.Document? TryGetWordDocumentBody(this OlMailItem olMailItem)
    {
        try
        {
            return olMailItem?.GetInspector?.WordEditor as NetOffice.WordApi.Document;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
