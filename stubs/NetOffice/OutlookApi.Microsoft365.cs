// Stand-in for the namespace OutlookApi (Outlook/Microsoft 365 helper library): Elledex imports
// OutlookApi and aliases OutlookApi.Microsoft365 but calls none of its members.
namespace OutlookApi
{
    public static partial class Microsoft365
    {
    }
}
