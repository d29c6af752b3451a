/*
 * Builds a 3CX telephony integration from connection options, creating only the parts the options
 * enable. If building a later part throws, it disposes the parts already created and rethrows.
 */
namespace Elledex.Phone.Module.Win.Telephony.Providers.ThreeCx;

public static class ThreeCxIntegrationFactory
{
    public static ITelephonyIntegration Create(ThreeCxConnectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // At least one of the three parts must be enabled, because an integration with nothing in
        // it is rejected here and never built.
        if (!options.EnableLiveEvents && !options.EnableArchive && !options.EnableCallControl)
        {
            throw new ArgumentException(
                "Enable live events, call control and/or archive access.");
        }
        ThreeCxLiveCallSource? callEvents =
            options.EnableLiveEvents ? new ThreeCxLiveCallSource(options) : null;
        ThreeCxCallControlProvider? callControl = null;
        ThreeCxArchiveProvider? archive = null;
        // Only call control and archive are built inside the try. The live source is created
        // before it, so if its constructor throws there is nothing to clean up yet.
        try
        {
            callControl = options.EnableCallControl
                ? new ThreeCxCallControlProvider(options)
                : null;
            archive = options.EnableArchive
                ? new ThreeCxArchiveProvider(options)
                : null;
            return new TelephonyIntegration(
                options.ConnectionId,
                callEvents,
                archive,
                callControl);
        }
        catch
        {
            // Create is synchronous, so the async disposals are blocked on here. Each part is
            // disposed only if it was actually created before the failure.
            if (callControl != null) callControl.DisposeAsync().AsTask().GetAwaiter().GetResult();
            archive?.Dispose();
            if (callEvents != null) callEvents.DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }
}
