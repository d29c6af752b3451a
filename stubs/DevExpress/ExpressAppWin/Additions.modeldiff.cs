// Stand-in for WinApplication's default user model-difference store (DevExpress.ExpressApp.Win): Model.User.xafml in the
// folder of GetUserModelDifferencesPath.
using DevExpress.ExpressApp;

namespace DevExpress.ExpressApp.Win
{
    public partial class WinApplication
    {
        /// <summary>Model.User.xafml in the folder of GetUserModelDifferencesPath.</summary>
        protected override ModelStoreBase CreateDefaultUserModelDifferenceStore() => new FileModelStore(GetUserModelDifferencesPath(), "Model.User");
    }
}
