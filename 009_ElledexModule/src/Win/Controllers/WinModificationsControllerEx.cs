/*
 * Sets list views of Contact to commit modifications automatically, while every other view keeps
 * the handling mode chosen by WinModificationsController.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win.SystemModule;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    public class WinModificationsControllerEx : WinModificationsController
    {
        public WinModificationsControllerEx()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Runs after base.OnActivated, so this value replaces whatever mode the base set.
            if (View is ListView && View.ObjectTypeInfo.Type == typeof(Contact))
                ModificationsHandlingMode = ModificationsHandlingMode.AutoCommit;
        }
    }
}
