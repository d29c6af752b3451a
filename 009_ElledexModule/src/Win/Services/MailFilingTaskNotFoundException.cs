namespace Elledex.Module.Win.Services;

/// <summary>
/// Der Vorgang, in dem abgelegt werden soll, existiert nicht.
/// </summary>
public sealed class MailFilingTaskNotFoundException(Guid taskOid)
	: InvalidOperationException($"Der Vorgang {taskOid} wurde nicht gefunden.") {
	/// <summary>
	/// Kept so callers can tell which case was missing without parsing the message.
	/// </summary>
	public Guid TaskOid { get; } = taskOid;
}
