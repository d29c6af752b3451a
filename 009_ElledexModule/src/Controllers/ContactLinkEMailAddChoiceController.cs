/*
 * Declares an empty controller that applies the shared e-mail choice controller base to
 * ContactLink objects; all of its behaviour comes from that base.
 */
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using MsgReader.Outlook;
using Task = System.Threading.Tasks.Task;

namespace Elledex.Module.Controllers
{
    public class ContactLinkEMailAddChoiceController : EMailAddChoiceControllerBase<ContactLink>
    {
    }
}
