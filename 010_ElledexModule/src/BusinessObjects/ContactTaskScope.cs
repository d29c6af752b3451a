/*
 * Choices for which tasks to include with contacts, from none through completed only or open only
 * to all, each with a German label and icon.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;

namespace Elledex.Module.BusinessObjects;

public enum ContactTaskScope
{
	[XafDisplayName("Nur Kontakte (Keine Vorgänge)")]
	[ImageName("Bo_Contact")]
	None = 0,
	[XafDisplayName("Nur erledigte Vorgänge")]
	[ImageName("MarkComplete")]
	CompletedOnly,
	[XafDisplayName("Nur offene Vorgänge")]
	[ImageName("State_Task_InProgress")]
	OpenOnly,
	[XafDisplayName("Alle Vorgänge")]
	[ImageName("Task")]
	AllTasks
}
