using DevExpress.ExpressApp;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;

namespace Elledex.Extensions
{
    public static partial class BOExtensions
    {
        /// <summary>
        /// The logged-on user, loaded in the session of the given object so it can be assigned to
        /// its references; null when nobody is logged on or the object has no session.
        /// </summary>
        public static ApplicationUser GetCurrentUser(this XPBaseObject obj)
        {
            var userId = SecuritySystem.CurrentUserId;
            if (obj?.Session == null || userId == null)
                return null;
            return obj.Session.GetObjectByKey<ApplicationUser>(userId);
        }
    }
}
