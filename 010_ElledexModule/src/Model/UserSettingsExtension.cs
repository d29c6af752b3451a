/*
 * Gives code holding an XafApplication access to the user settings node by taking the model child
 * with Id "UserSettings" and casting it. A null application yields null, and if no such child
 * exists, First throws.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Model.Core;
using System.Linq;

namespace Elledex.Module.Model
{
    public static class UserSettingsExtension
    {
        public static UserSettings.UserSettingsNode GetUserSettings(this XafApplication application)
        {
            if (application is null)
                return null;
            return (UserSettings.UserSettingsNode) ((ModelNode) application.Model).Nodes.First(x => x.Id == "UserSettings");
        }
    }
}
