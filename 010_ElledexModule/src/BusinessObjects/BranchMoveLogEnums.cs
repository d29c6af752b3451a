/*
 * Problem kinds and follow-up states for branch move log entries, shown through German display
 * names. Neither enum sets explicit values, so the first member, CopyFailed or Open, is each
 * enum's default.
 */
using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects;

public enum BranchMoveLogType
{
	[XafDisplayName("Kopieren fehlgeschlagen")]
	CopyFailed,
	[XafDisplayName("Datei fehlt")]
	FileMissing,
	[XafDisplayName("Verlinkt")]
	LinkedInOtherRoot,
	[XafDisplayName("Verlinkt - keine Berechtigung")]
	LinkedNoAccess,
	[XafDisplayName("Vorgang nicht geändert")]
	TaskFailed,
	[XafDisplayName("Speichern unklar")]
	SaveUnclear
}

public enum BranchMoveLogStatus
{
	[XafDisplayName("Offen")]
	Open,
	[XafDisplayName("Erledigt")]
	Done,
	[XafDisplayName("Obsolet")]
	Obsolete
}
