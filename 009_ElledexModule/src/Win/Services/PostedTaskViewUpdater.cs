/*
 * Moves a task view refresh onto the UI thread, creates the real updater there, and passes any
 * exception to onError instead of letting it escape.
 */
namespace Elledex.Module.Win.Services;

public sealed class PostedTaskViewUpdater(
	Action<Action> postToUiThread,
	Func<ITaskViewUpdater> create,
	Action<Exception> onError) : ITaskViewUpdater {

	public void Refresh(IReadOnlyList<Guid> newEntryOids) {
		postToUiThread(() => {
			try {
				create()?.Refresh(newEntryOids);
			}
			catch (Exception ex) {
				onError(ex);
			}
		});
	}
}
