/*
 * Applies ContactDockPanelTaskControllerBase to contact detail views and supplies the ID of the
 * dock panel it manages.
 */
using DevExpress.ExpressApp;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers.DockPanels
{
    public class ContactDetailViewDockPanelTaskController : ContactDockPanelTaskControllerBase<DetailView>
    {
        public ContactDetailViewDockPanelTaskController() { }

        /// <summary>
        /// The doubled braces in the interpolated string yield a literal brace-wrapped GUID string.
        /// </summary>
        protected override string DockPanelID => $"{{56B6D504-5FAA-48C3-9F61-B206575FA13B}}";
    }
}
