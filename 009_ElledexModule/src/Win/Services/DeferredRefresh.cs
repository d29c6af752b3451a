namespace Elledex.Module.Win.Services;

/// <summary>
/// Schiebt eine Aktualisierung auf, solange der Aufrufer noch beschäftigt meldet;
/// Poll holt sie nach, sobald das nicht mehr der Fall ist.
/// </summary>
public sealed class DeferredRefresh {
    /// <summary>
    /// isBusy returning true keeps the request pending; refresh runs at most once per Request until
    /// Request is called again.
    /// </summary>
    private readonly Func<bool> isBusy;
    private readonly Action refresh;

    public DeferredRefresh( Func<bool> isBusy, Action refresh ) {
        this.isBusy = isBusy;
        this.refresh = refresh;
    }

    public bool IsPending { get; private set; }

    public void Request() {
        IsPending = true;
        Poll();
    }

    public void Poll() {
        if( !IsPending || isBusy() )
            return;
        // Cleared before refresh runs, so a refresh that throws is not retried by later polls.
        IsPending = false;
        refresh();
    }
}
