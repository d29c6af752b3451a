using DevExpress.Data.Linq;
using DevExpress.Data.Linq.Helpers;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using DevExpress.XtraEditors;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers.BaseControllers;
using System.Diagnostics;
using System.Windows.Forms;

namespace Elledex.Module.Win.Controllers;

public class LhcController : MainWinWindowController
{
    private bool canSetLic;
    private bool usersValid;

    public LhcController()
    {
        Active.SetItemValue("Import", !Elledex.Module.BusinessObjects.BaseObjects.CUBaseObject.IsImportActive);
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        if (Application.IsNull())
            return;
        try
        {
            CheckLic();
        }
        catch (Exception e)
        {
            e.ShowAndThrowUserFriendlyException("");
        }
    }


    private void CheckLic()
    {
        if (Application.IsNull())
            return;
        usersValid = CheckUsersCount();
        var navlic = Application.GetModelRootNavigationItems().AllItems.FirstOrDefault(x => x.Id == Application.FindListViewId(typeof(GlobalConfig))) as DevExpress.ExpressApp.Security.IModelNavigationItemPath;
        // Either an invalid licence or too many users puts the app in restricted mode until the
        // startup window loads.
        if (!ElledexModule.IsLhcValid || !usersValid)
        {
            // Only users allowed to navigate to the GlobalConfig list may enter a licence; for
            // them the startup navigation and tabbed layout restore are turned off, and all
            // navigation items are hidden so only the licence view opens.
            if (navlic.IsNotNull() && Application.GetSecurityStrategy().CanNavigate(navlic.ItemPath))
            {
                var systemController = Frame?.GetController<WinShowStartupNavigationItemController>();
                if (systemController is not null)
                    systemController.Active.SetItemValue("Lic", false);

                (Application.Model.Options as DevExpress.ExpressApp.Win.IModelOptionsTabbedMdiLayout).RestoreTabbedMdiLayout = false;
                Application.GetModelRootNavigationItems()?.Items.ForEach(item => item.Visible = false);
                canSetLic = true;
            }
            // The handler detaches itself on first call, so it runs once per startup.
            WinApplication.ShowViewStrategy.StartupWindowLoad += ShowViewStrategy_StartupWindowLoad;
        }
        else
        {
            Application.GetModelRootNavigationItems()?.Items.ForEach(item => item.Visible = true);
        }
        Frame?.GetController<ShowNavigationItemController>()?.RecreateNavigationItems(); 
    }

    private bool CheckUsersCount()
    {
        var lhc = ElledexModule.GetLhc();
        // Without a licence there are no seats to count; the invalid licence itself restricts the program.
        if (lhc.IsNull())
            return true;

        var currentUser = Application.Security.User as ApplicationUser;

        using var os = Application.CreateObjectSpace<ApplicationUser>().AsXPObjectSpace();
        using var session = new DevExpress.Xpo.UnitOfWork(os.Session.DataLayer);

        var users = session.Query<ApplicationUser>()
            .Where(x => x.IsActive && !x.IsFunctionalUser && x.UserName != "Admin" && !(x.EmailAddress != null && x.EmailAddress.ToLower().EndsWith("@pelviren.de"))).OrderBy(x => x.UserName).ToArray();

        // A positive difference means more active users than licensed seats; zero or negative
        // skips all warnings and returns true.
        var differenceCount = users.Count() - lhc.Users;
        if (differenceCount > 0)
        {
            var criteria = CriteriaOperator.Parse($"AuditedObject.GuidId in ({users.Select(x => "{" + x.Oid.ToString() + "}").ToList().ConcatWith(", ")})");
            var converter = new CriteriaToExpressionConverter();
            var auditdatas = (session.Query<AuditDataItemPersistent>()
                .AppendWhere(converter, criteria) as IQueryable<AuditDataItemPersistent>).Where(x => x.OperationType == "ObjectCreated").ToArray();

            var dictionary = new Dictionary<ApplicationUser, DateTime?>();
            foreach (var user in users)
            {
                var item = auditdatas.FirstOrDefault(x => x.AuditedObject.GuidId == user.Oid);
                dictionary.TryAdd(user, item?.ModifiedOn);
            }
            // Users are ordered by creation audit date ascending, so the first lhc.Users entries
            // are the earliest-created accounts and keep access without a warning.
            var exceededUser = dictionary.OrderBy(x => x.Value).ToArray();

            // Any user among those first lhc.Users entries passes silently.
            if (exceededUser.Take(lhc.Users).Select(x => x.Key).FirstOrDefault(x => x.Oid == currentUser!.Oid).IsNotNull())
                return true;

            // The grace period is based on the earliest-created of the excess users: 7 days after
            // that user's creation date. Example: created on day 10, login allowed until day 17.
            var lastUser = exceededUser.TakeLast(differenceCount).FirstOrDefault();
            DateTime? lastDate = lastUser.Value?.Date.AddDays(7);

            // Once the grace date is in the past it is cleared, and from then on only admins get
            // past the next check.
            if (lastDate < DateTime.Now.Date)
                lastDate = null;

            // A non-admin past the grace period returns false, which hides navigation and leads to
            // the startup handler.
            if (lastDate is null && !currentUser.IsAdminUser())
                return false;

            var addText = "";
            if (currentUser.IsAdminUser())
            {
                if (lastDate.HasValue)
                {
                    addText = $"{differenceCount} Benutzer können sich noch bis zum {lastDate?.ToShortDateString()} anmelden.";
                }
                // Trim removes the leading space when there is no grace date to report.
                addText = $"{addText} Verringern Sie die Anzahl der aktiven Benutzer oder bestellen Sie zusätzliche Lizenzen.".Trim();
            }
            else
            {
                addText = $"Dieser Benutzer '{currentUser.UserName}' kann sich noch bis zum {lastDate?.ToShortDateString()} anmelden.";
            }
            WinApplication.ShowViewStrategy.ShowMessage(GetMessageOptions($"Die Anzahl der aktiven Benutzer ist um {differenceCount} überschritten. {addText}{Environment.NewLine}{Environment.NewLine} Bitte wenden Sie sich an den Support."));
            return true;
        }
        return true;
    }

    private async void ShowViewStrategy_StartupWindowLoad(object sender, EventArgs e)
    {
        // Unsubscribing first keeps a repeated load from showing the message twice.
        WinApplication.ShowViewStrategy.StartupWindowLoad -= ShowViewStrategy_StartupWindowLoad;
        if (ElledexModule.IsLhcValid && usersValid)
            return;

        var msg = "Die Lizenz ist ungültig oder abgelaufen.";
        if (!usersValid)
            msg = "Die Anzahl der aktiven Benutzer ist überschritten.";

        if(canSetLic)
        {
            // Opens the first configuration record found.
            var glc = Application.CreateObjectSpace<GlobalConfig>().FirstOrDefault<GlobalConfig>(x => x.Oid != Guid.Empty);

            Application.OpenDetailView<GlobalConfig>(glc);
            (Application.Model.Options as DevExpress.ExpressApp.Win.IModelOptionsTabbedMdiLayout).RestoreTabbedMdiLayout = true;
            // The short delay lets the detail view open before the modal message box appears.
            await System.Threading.Tasks.Task.Delay(1000); 
            XtraMessageBox.Show($"{msg} Tragen Sie eine neue Lizenz ein oder wenden Sie sich an den Support.", "Lizenz ungültig", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }
        else
        {
            XtraMessageBox.Show($"{msg} Bitte melden Sie sich als User mit entsprechender Berechtigung an und tragen Sie eine neue Lizenz ein oder wenden Sie sich an den Support.", "Lizenz ungültig", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            // Users who cannot fix the licence cannot continue; the process is ended right away.
            Process.GetCurrentProcess().Kill();
        }
    }
        
    private MessageOptions GetMessageOptions(string message)
    {
        return new MessageOptions()
        {
            Duration = 20000,
            Message = message,
            Type = InformationType.Info,
            Win = { Caption = "Lizenz User", Type = WinMessageType.Flyout }
        };
    }
}
