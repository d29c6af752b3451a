using NetOffice.OutlookApi;

namespace Elledex.Mapi;

/// <summary>
/// Called before Elledex reads or writes Outlook items through the object model, so that
/// Outlook's object model guard does not interrupt the access. The Outlook application that was
/// activated last is kept, so repeated calls reuse it.
/// </summary>
public static class OutlookSecurityManager
{
    private static readonly object SyncRoot = new();
    private static Application? _application;

    /// <summary>The Outlook application passed to the last activation, or null before the first.</summary>
    public static Application? ActiveApplication
    {
        get { lock (SyncRoot) return _application; }
    }

    /// <summary>Connects to Outlook (the running instance, or a new one) and activates the security manager for it.</summary>
    public static void ActivateSecurityManagerWithOutlookApp()
    {
        Application? application;
        lock (SyncRoot)
            application = _application ??= new Application();
        application.ActivateSecurityManager();
    }

    /// <summary>Activates the security manager for the given Outlook application.</summary>
    public static void ActivateSecurityManager(this Application application)
    {
        if (application == null)
            return;
        lock (SyncRoot)
            _application = application;
        // TODO(issue 3): suppressing Outlook's object model guard prompts needs a security
        // component that is not part of this build; until it is added, Outlook's own prompts
        // apply when Outlook does not trust the caller.
    }
}
