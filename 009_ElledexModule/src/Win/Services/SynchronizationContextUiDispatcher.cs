/*
 * Adapts a SynchronizationContext to IUiDispatcher by posting each action to it asynchronously.
 */
namespace Elledex.Module.Win.Services;

public sealed class SynchronizationContextUiDispatcher(
	SynchronizationContext context) : IUiDispatcher {

	public void Post(Action action) {
		context.Post(_ => action(), null);
	}
}
