namespace Elledex.Module.Services;

/// <summary>
/// A progress display that is open until it is disposed.
/// </summary>
public interface IProgressView : IProgress<ProgressInfo>, IDisposable
{
}

/// <summary>
/// Opens progress displays.
/// </summary>
public interface IProgressViewFactory
{
    IProgressView Create();
}
