using DevExpress.ExpressApp;

namespace Elledex.Module.Services;

/// <summary>
/// Gives services that are created before the application (DI singletons) access to the running
/// XafApplication.
/// </summary>
public interface IApplicationProvider
{
    /// <summary>Null until the application has been set.</summary>
    XafApplication Application { get; }
}
