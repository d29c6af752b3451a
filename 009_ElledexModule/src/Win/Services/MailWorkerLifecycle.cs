/*
 * Connects logon, logoff and exit to starting, stopping and disposing the mail worker; each
 * failure is logged through Save and never reaches the caller.
 */
using System.Threading.Tasks;
using Elledex.Extensions;

namespace Elledex.Module.Win.Services;

public sealed class MailWorkerLifecycle(
	MailWorkerService worker,
	Func<IUiDispatcher> createDispatcher) {

	public async Task OnLoggedOnAsync() {
		try {
			var dispatcher = createDispatcher();
			// Without a dispatcher the worker stays stopped, and the problem is only recorded, not
			// thrown.
			if (dispatcher is null) {
				new InvalidOperationException(
					"Der UI-Thread ist bei der Anmeldung nicht erkennbar.")
					.Save("MailWorker wurde nicht gestartet");
				return;
			}

			await worker.StartAsync(dispatcher);
		}
		catch (Exception ex) {
			ex.Save("MailWorker konnte nicht gestartet werden");
		}
	}

	public void OnLoggedOff() {
		try {
			worker.Stop();
		}
		catch (Exception ex) {
			ex.Save("MailWorker konnte nicht gestoppt werden");
		}
	}

	public void OnExit() {
		try {
			worker.Dispose();
		}
		catch (Exception ex) {
			ex.Save("MailWorker konnte nicht beendet werden");
		}
	}
}
