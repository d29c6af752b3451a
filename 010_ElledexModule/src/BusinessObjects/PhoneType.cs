using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;

namespace Elledex.Module.BusinessObjects;

/// <summary>
/// Kind of a phone number. The values 0 to 5 are fixed: Contact's phone aliases filter on them
/// (0 business, 1 mobile, 2 home, 3 business 2, 4 business fax, 5 other). Members marked
/// NonCloneable are personal and are not copied to a new contact person.
/// </summary>
public enum PhoneType
{
    [XafDisplayName("Telefon geschäftlich")]
    Business = 0,
    [XafDisplayName("Telefon mobil"), NonCloneable]
    Mobile = 1,
    [XafDisplayName("Telefon privat"), NonCloneable]
    HomePhone = 2,
    [XafDisplayName("Telefon geschäftlich 2")]
    Business2 = 3,
    [XafDisplayName("Fax geschäftlich")]
    FaxBusiness = 4,
    [XafDisplayName("Telefon weitere")]
    Other = 5,
    [XafDisplayName("Zentrale")]
    Office = 6,
    [XafDisplayName("Telefon mobil privat"), NonCloneable]
    MobileHome = 7,
    [XafDisplayName("Telefon privat 2"), NonCloneable]
    HomePhone2 = 8,
    [XafDisplayName("Fax privat"), NonCloneable]
    HomeFax = 9,
    [XafDisplayName("Fax weitere")]
    OtherFax = 10,
    [XafDisplayName("Telefon Hauptnummer")]
    Primary = 11,
    [XafDisplayName("Telefon Assistenz"), NonCloneable]
    AssistantPhone = 12,
}
