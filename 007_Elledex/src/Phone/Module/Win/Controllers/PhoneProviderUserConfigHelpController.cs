/*
 * Adds a "Hilfe" action to object views of PhoneProviderUserConfig that, when run, shows the
 * chosen config's UserGuide text in an info box.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Phone.Module.Win.Controllers;

public class PhoneProviderUserConfigHelpController : ObjectViewController<ObjectView, PhoneProviderUserConfig>
{
    private readonly SimpleAction _help;

    public PhoneProviderUserConfigHelpController()
    {
        // The action id is the controller name plus "_Help", and the action sits in the View
        // category.
        _help = new SimpleAction(this, nameof(PhoneProviderUserConfigHelpController) + "_Help",
            DevExpress.Persistent.Base.PredefinedCategory.View)
        {
            Caption = "Hilfe",
            ImageName = "BO_Phone",
            ToolTip = "Erklärt, was bei Ihrer Telefonanlage einzutragen ist."
        };
        _help.Execute += Help_Execute;
    }

    private void Help_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        // Uses the object the action ran on, falling back to the view's current object.
        var config = e.CurrentObject as PhoneProviderUserConfig ?? ViewCurrentObject;
        // With no config from either source, a prompt to choose an entry is shown instead of a
        // guide.
        if (config is null)
        {
            Application.ShowInfoBox("Bitte zuerst einen Eintrag wählen.", "Hilfe");
            return;
        }
        Application.ShowInfoBox(config.UserGuide, "Hilfe zur Telefonie");
    }
}
