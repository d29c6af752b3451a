/*
 * Non-persistent input object holding one invoice date, which starts as today at midnight.
 */
using System.ComponentModel;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;

namespace Elledex.Module.BusinessObjects;

[DomainComponent]
[CreatableItem(false)]
[DisplayName("Datum wählen")]
public class DateInputObject
{
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
}
