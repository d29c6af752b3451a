using System.Threading;
using System.Threading.Tasks;
using DevExpress.Xpo;

namespace Elledex.Extensions;

/// <summary>
/// Loading an XPView without blocking the UI thread.
/// </summary>
public static class XPViewLoadExtensions
{
    /// <summary>
    /// Loads the view's rows asynchronously; after the await the rows are available as usual
    /// (Count, enumeration).
    /// </summary>
    public static Task LoadAsyncEx(this XPView view, CancellationToken cancellationToken = default)
    {
        return view.LoadAsync(cancellationToken);
    }
}
