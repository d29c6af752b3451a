using Elledex.Extensions;
using Elledex.Mapi;

namespace Elledex.Module.Controllers
{
    public partial class PrintingControllerWin
    {
        /// <summary>
        /// Instead of the print preview of a task, the task's status mail is built and opened in
        /// Outlook (not sent). Returns true when it was shown, false when the view shows no task.
        /// </summary>
        private bool ShowStatusmailInPreview()
        {
            if (View?.CurrentObject is not BusinessObjects.Task task)
            {
                return false;
            }
            BOExtensions.CreateStatusMail(task, Application, MailType.StatusMailToMitarbeiter);
            return true;
        }
    }
}
