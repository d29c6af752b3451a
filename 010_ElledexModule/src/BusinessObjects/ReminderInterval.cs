/*
 * Lists the repeat intervals a reminder can have, from daily through workdays, weekly, every two
 * weeks, monthly and quarterly to yearly. Each member carries the German caption that XAF shows
 * for it.
 */
using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects
{
    /// <summary>
    /// Wiederholungsintervall einer Erinnerung; None heißt einmalig.
    /// </summary>
    public enum ReminderInterval
    {
        /// <summary>
        /// Every member has an explicit value, so inserting or reordering members keeps the
        /// integers 0 to 7 unchanged.
        /// </summary>
        [XafDisplayName("Keine")]
        None = 0,
        [XafDisplayName("Täglich")]
        Daily = 1,
        [XafDisplayName("Werktags")]
        Workdays = 2,
        [XafDisplayName("Wöchentlich")]
        Weekly = 3,
        [XafDisplayName("Alle 2 Wochen")]
        Biweekly = 4,
        [XafDisplayName("Monatlich")]
        Monthly = 5,
        [XafDisplayName("Vierteljährlich")]
        Quarterly = 6,
        [XafDisplayName("Jährlich")]
        Yearly = 7,
    }
}
