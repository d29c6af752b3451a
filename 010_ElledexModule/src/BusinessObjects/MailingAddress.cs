using DevExpress.ExpressApp.DC;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Which of a contact's addresses is the mailing address. The values are fixed by Contact's
/// MailingAddress alias (1 home, 2 business, 3 other); NotSelected lets the contact pick one itself.
/// </summary>
public enum MailingAddress
{
    [XafDisplayName("Nicht ausgewählt")]
    NotSelected = 0,
    [XafDisplayName("Privat")]
    Home = 1,
    [XafDisplayName("Geschäftlich")]
    Business = 2,
    [XafDisplayName("Weitere")]
    Other = 3,
}
