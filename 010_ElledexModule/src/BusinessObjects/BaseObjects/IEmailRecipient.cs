using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.BaseObjects;

public interface IEmailRecipient
{
    string GetEmailAddresssCurrentlyOnlyEmailAddress1();
    string GetLetterTitle();
    XPBaseObject GetUnderlyingObject();

    public string EmailAddress => GetEmailAddresssCurrentlyOnlyEmailAddress1();
    public string LetterTitle => GetLetterTitle();
    public XPBaseObject UnderlyingObject => GetUnderlyingObject();
}
