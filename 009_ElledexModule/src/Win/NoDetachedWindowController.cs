/*
 * Stops documents in the main window's tabbed area from being dragged out into floating windows.
 * When the frame's template changes to one that hosts documents, the controller keeps that
 * template's DocumentManager and listens for view changes. Each time the manager switches to a
 * TabbedView, floating is turned off for its documents. Both handlers are detached on
 * deactivation.
 */
using DevExpress.ExpressApp;
using DevExpress.XtraBars.Docking2010;
using DevExpress.XtraBars.Docking2010.Views.Tabbed;

namespace Elledex.Module.Win
{
    public class NoDetachedWindowController : WindowController
    {
        private DocumentManager documentManager;
        public NoDetachedWindowController()
            : base()
        {
            // This limits the controller to main windows, so other frames never subscribe.
            TargetWindowType = WindowType.Main;
        }
        protected override void OnActivated()
        {
            base.OnActivated();
            Frame.TemplateChanged += Frame_TemplateChanged;
        }
        private void Frame_TemplateChanged(object sender, EventArgs e)
        {
            if (Frame.Template is IDocumentsHostWindow)
            {
                documentManager = ((IDocumentsHostWindow)Frame.Template).DocumentManager;
                documentManager.ViewChanged += DocumentManager_ViewChanged;
            }
        }
        private void DocumentManager_ViewChanged(object sender, ViewEventArgs args)
        {
            var onewView = documentManager.View;
            if (onewView is TabbedView)
            {
                var view = (TabbedView)onewView;
                view.DocumentProperties.AllowFloat = false;                
            }
        }


        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            if (documentManager is not null)
            {
                // Only the most recently stored manager is unsubscribed, and the null check covers
                // templates that never hosted documents.
                documentManager.ViewChanged -= DocumentManager_ViewChanged;
            }
            Frame.TemplateChanged -= Frame_TemplateChanged;
        }
    }

}
