using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Services;

/// <summary>
/// Was ein Ablageauftrag braucht: Vorgang, Mail und die Grundlage der Pfade.
/// </summary>
public sealed record MailFilingRequest(Guid TaskOid, MailItem Mail, FilePathOptionsSnapshot Options,
	Func<string, bool>? IsWatchedFolder = null);
