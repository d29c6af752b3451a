/*
 * In a preview build only, puts a right-aligned caption with the build channel's status text into
 * the ribbon status bar of the main window. The item is added on activation and again whenever the
 * window swaps its template. A name check keeps a single copy per status bar.
 */
using DevExpress.Persistent.Base;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Ribbon;
using Elledex.Module.Win.Helpers;

namespace Elledex.Module.Win.Controllers
{
    public class BuildChannelStatusMessageController : WindowController
    {
        private const string ItemName = "BuildChannelStatusItem";

        public BuildChannelStatusMessageController()
        {
            TargetWindowType = WindowType.Main;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Outside preview builds nothing is subscribed, so the unsubscribe in OnDeactivated
            // does nothing.
            if (!BuildChannelInfo.IsPreview)
                return;

            // A new template brings a new form and ribbon, which would otherwise lack the item.
            Window.TemplateChanged += Window_TemplateChanged;
            AddStatusItem();
        }

        protected override void OnDeactivated()
        {
            Window.TemplateChanged -= Window_TemplateChanged;
            base.OnDeactivated();
        }

        private void Window_TemplateChanged(object sender, System.EventArgs e)
        {
            AddStatusItem();
        }

        private void AddStatusItem()
        {
            if (Window.Template is not RibbonForm ribbonForm)
                return;
            if (ribbonForm.Ribbon?.StatusBar is not RibbonStatusBar statusBar)
                return;

            // Returns early when a link named ItemName already exists, so repeated template events
            // add no duplicate.
            foreach (BarItemLink link in statusBar.ItemLinks)
            {
                if (link.Item.Name == ItemName)
                    return;
            }

            BarStaticItem item = new BarStaticItem
            {
                Name = ItemName,
                Caption = BuildChannelInfo.StatusText,
                Alignment = BarItemLinkAlignment.Right
            };

            // The item is registered with the ribbon first, and only then is a link to it placed
            // in the status bar.
            ribbonForm.Ribbon.Items.Add(item);
            statusBar.ItemLinks.Add(item);
        }
    }
}
