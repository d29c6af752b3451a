/*
 * Switches off the inherited grid member-level security controller as soon as it is assigned to a
 * frame.
 */
using DevExpress.ExpressApp.Win.SystemModule;

namespace Elledex.Module.Win.Controllers
{
    public class GridListEditorMemberLevelSecurityControllerEx
        : GridListEditorMemberLevelSecurityController
    {
        protected override void OnFrameAssigned()
        {
            Active["Explicitly disabled"] = false;
        }
    }
}
