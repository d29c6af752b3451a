/*
 * Gives the Escape key as shortcut to actions in the current frame whose caption matches the
 * localized Close or Abort dialog button text, once the view's controls exist.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Utils;

namespace Elledex.Module.Win.Controllers
{
    public class ShortCutController : ViewController
    {
        public ShortCutController()
        {
        }
        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            // Captions are compared with localized text, so matching follows the current UI
            // language; if any step throws, the catch swallows it and the remaining actions keep
            // their shortcuts.
            try
            {
                foreach (Controller controller in Frame.Controllers)
                {
                    foreach (DevExpress.ExpressApp.Actions.ActionBase action in controller.Actions)
                    {
                        if (action.Caption == CaptionHelper.GetLocalizedText("DialogButtons", "Close") || action.Caption == CaptionHelper.GetLocalizedText("DialogButtons", "Abort"))
                        {
                            action.Shortcut = "Escape";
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
