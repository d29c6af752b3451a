// Stand-in for XAF detail view layout (DevExpress.ExpressApp.Layout): Elledex only imports the namespace.
namespace DevExpress.ExpressApp.Layout
{
    /// <summary>Builds the control layout of a detail view from its model (done by the Win layout manager).</summary>
    public abstract partial class LayoutManager
    {
    }
}
