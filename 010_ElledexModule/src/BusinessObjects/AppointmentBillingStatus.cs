/*
 * Billing states of an appointment with German display names; Open is zero and so is the default.
 */
using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects;

public enum AppointmentBillingStatus
{
	[XafDisplayName("Offen")]
	Open = 0,
	[XafDisplayName("Freigegeben")]
	Approved,
	[XafDisplayName("Storno")]
	Canceled,
	[XafDisplayName("Abgerechnet")]
	Billed,
	[XafDisplayName("Bezahlt")]
	Paid
}
