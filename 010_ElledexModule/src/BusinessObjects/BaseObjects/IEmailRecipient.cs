/*
 * Email recipient contract exposing the address, the letter title and the backing persistent
 * object, each as both method and property.
 */
using DevExpress.Xpo;

namespace Elledex.Module.BusinessObjects.BaseObjects;

public interface IEmailRecipient
{
    string GetEmailAddresssCurrentlyOnlyEmailAddress1();
    string GetLetterTitle();
    XPBaseObject GetUnderlyingObject();

    string EmailAddress { get; }
    string LetterTitle { get; }
    XPBaseObject UnderlyingObject { get; }
}
