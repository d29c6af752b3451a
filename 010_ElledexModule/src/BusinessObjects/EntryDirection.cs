/*
 * Direction of an entry, whether incoming, outgoing, internal or needing clarification, with
 * German labels and icons; None shows an empty label and is the default.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;

namespace Elledex.Module.BusinessObjects;

public enum EntryDirection
{
	[XafDisplayName("")]
	None,
	[ImageName("actions_arrow1down")]
	[XafDisplayName("Eingehend")]
	Incoming,
	[ImageName("Arrow1UpGreen")]
	[XafDisplayName("Ausgehend")]
	Outgoing,
	[ImageName("appointmentdayclock")]
	[XafDisplayName("Intern")]
	Intern,
	[ImageName("actions_question")]
	[XafDisplayName("Klärung")]
	Clarification
}
