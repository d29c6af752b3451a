/*
 * Windows implementation of the email-draft hook from TaskEntryDoubleClickController. It asks the
 * user in a German Yes/No box whether to send the draft. On Yes it sends through the mail worker
 * queue taken from the application's service provider and returns true. On No, or on any
 * exception, it returns false.
 */
using DevExpress.ExpressApp;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Forms;

namespace Elledex.Module.Controllers
{
    public class TaskEntryDoubleClickControllerWin : TaskEntryDoubleClickController
    {
        public TaskEntryDoubleClickControllerWin() : base()
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        protected override bool TryOpenEmailDraftAsEmail(TaskEntry entry)
        {
            try
            {
                if (WinFormExtensions.ShowMsgBox("E-Mail versenden? Klicken Sie auf 'Nein' wenn Sie den Entwurf weiter editieren möchten!",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // A null entry or a missing draft document skips the send but still returns
                    // true.
                    entry?.EmailDraftDocument?.SendDraftEMail(ObjectSpace, Application.ServiceProvider.GetRequiredService<IMailWorkerQueue>(), false);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
