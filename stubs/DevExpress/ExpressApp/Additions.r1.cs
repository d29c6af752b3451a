// Stand-in for DevExpress XAF view additions (DevExpress.ExpressApp.View): only the members Elledex calls.
namespace DevExpress.ExpressApp
{
    public abstract partial class View
    {
        /// <summary>Reads the view's settings from its model again; with <paramref name="refresh"/> the data is reloaded as well.</summary>
        public void LoadModel(bool refresh)
        {
            LoadModel();
            if (refresh)
                Refresh();
        }
    }
}
