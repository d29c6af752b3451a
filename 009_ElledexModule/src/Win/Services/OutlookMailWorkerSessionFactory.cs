/*
 * Opens an Outlook automation session through NetOffice and provides the operations the worker
 * needs on sent mail. OpenAsync creates the Application and waits 450 ms before returning the
 * session. FindSentMail opens the item's saved sent-items folder, falls back to the default Sent
 * Mail folder when that lookup throws, and searches by a named MAPI string property holding the
 * MailID. Dispose releases child instances before the application and its COM object.
 */
using System.Threading.Tasks;
using Elledex.Mapi;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using MailItem = Elledex.Mapi.MailItem;
using OlDefaultFolders = NetOffice.OutlookApi.Enums.OlDefaultFolders;

namespace Elledex.Module.Win.Services;

public sealed class OutlookMailWorkerSessionFactory : IMailWorkerOutlookSessionFactory {

	public async Task<IMailWorkerOutlookSession> OpenAsync() {
		var olApp = new Application();
		await Task.Delay(450).ConfigureAwait(false);
		return new OutlookMailWorkerSession(olApp);
	}
}

internal sealed class OutlookMailWorkerSession(
	Application olApp) : IMailWorkerOutlookSession {

	private const string MailIdProperty =
		"http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-FS-MailID/0x0000001F";

	public MailItem FindSentMail(MailWorkerItem item) {
		NetOffice.OutlookApi.MAPIFolder rootFolder = null;
		try {
			try {
				rootFolder = olApp.Session.GetFolderFromID(
					item.SaveSentMessageFolderEntryID, item.SaveSentMessageFolderStoreID);
			}
			catch {
				rootFolder = olApp.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
			}

			// Single quotes are doubled so a MailID containing one cannot end the quoted value in
			// the query.
			var mailId = item.MailID?.Replace("'", "''");
			var olItem = rootFolder.Items.Find(
				$"@SQL= {MailIdProperty} = '{mailId}'")
					as NetOffice.OutlookApi.MailItem;

			return olItem == null
				? null
				: olItem.GetMailItemFromOlItem(
					saveAs: Mapi.MailSaveType.Msg,
					extractAttachments: false,
					releaseComObj: true);
		}
		finally {
			// The folder is released in finally, even when Find or the conversion throws.
			rootFolder?.Dispose();
		}
	}

	public void MarkSentMail(MailItem mail) {
		mail.MarkOrDeleteMailInOutlook(
			deleteMail: false,
			disableOlFlagComplete: Module.BusinessObjects.Config.GlobalConfig.Instance.DisableOlFlagComplete);
	}

	public void Dispose() {
		olApp.DisposeChildInstances();
		olApp.Dispose();
		olApp.ReleaseCom();
	}
}
