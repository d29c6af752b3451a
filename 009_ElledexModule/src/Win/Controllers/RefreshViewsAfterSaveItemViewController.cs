/*
 * Keeps other open windows current after a Task is saved from a Task detail view. On activation it
 * subscribes to the object space's ObjectSaved event. On each save it walks every window of the
 * WinForms show-view strategy. Task list views reload their collection, and dashboard detail views
 * are refreshed when the global auto-refresh setting is on.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win;
using DevExpress.Persistent.BaseImpl;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;
using System;

namespace Elledex.Module.Win.Controllers
{
    // For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.ViewController2.
    public class RefreshViewsAfterSaveItemViewController : Elledex.Module.Controllers.BaseControllers.BusinessObjectDetailViewController<BusinessObjects.Task>
    {
        /// <summary>
        /// Static, so the global setting is read once per process and shared by every instance; it
        /// is set true even when the read fails, which leaves refreshDashboard false.
        /// </summary>
        static bool configLoaded = false;
        static bool refreshDashboard = false;
        public RefreshViewsAfterSaveItemViewController()
        {
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            if (!configLoaded)
            {
                try
                {
                    try
                    {
                        refreshDashboard = GlobalConfig.Instance.AutoRefreshDashboard;
                    }
                    catch
                    {

                    }
                    configLoaded = true;
                }
                catch
                {

                }
            }
            ObjectSpace.ObjectSaved += ObjectSpace_ObjectSaved;
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            ObjectSpace.ObjectSaved -= ObjectSpace_ObjectSaved;
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        private void ObjectSpace_ObjectSaved(object sender, ObjectManipulatingEventArgs e)
        {
            try
            {
                // Any failure here, such as a strategy that is not a WinShowViewStrategyBase, is
                // swallowed, so the save itself is not affected.
                foreach (WinWindow window in ((WinShowViewStrategyBase)Application.ShowViewStrategy).Windows)
                {
                    if (window.View != null && window.View.IsOfTypeOrInherits<ListView>() && window.View.ObjectTypeInfo.Type == typeof(BusinessObjects.Task))
                    {
                        (window.View as ListView)?.CollectionSource?.ResetCollection(false);
                    }
                    else if (window.View != null && refreshDashboard && window.View.ObjectTypeInfo.Type == typeof(DashboardData) && window.View.IsOfType(typeof(DetailView)))
                    {
                        try
                        {
                            window.GetController<DashboardCustomRefreshController>().TryRefreshDatasource(false);
                        }
                        catch (Exception ex)
                        {
                            // If the dashboard controller is missing or its refresh throws, the
                            // error is passed to the Save extension and the whole view is
                            // refreshed instead.
                            ex.Save();
                            window.View.Refresh();
                        }
                    }
                }
            }
            catch
            {

            }
        }
    }
}
