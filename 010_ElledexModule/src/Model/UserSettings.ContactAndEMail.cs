using DevExpress.ExpressApp.Model;

namespace Elledex.Module.Model
{
    public partial class UserSettings
    {
        /// <summary>
        /// Settings node for contacts (UserSettings.Contact).
        /// </summary>
        public interface IUserContactSettingsNode : IModelNode
        {
        }

        /// <summary>
        /// Settings node for e-mails (UserSettings.EMail).
        /// </summary>
        public interface IUserEMailSettingsNode : IModelNode
        {
        }
    }
}
