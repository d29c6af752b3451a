/*
 * Offers the new-email action for ContactLink objects and addresses the linked Contact. With no
 * current object or no linked contact, the recipient is null.
 */
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Module.Win.Controllers.BaseControllers;

namespace Elledex.Module.Win.Controllers;

public class ContactLinkNewEmailController: NewEmailControllerBaseWin<ContactLink>
{

    public ContactLinkNewEmailController()
    {
    }

    protected override IEmailRecipient GetContact()
    {
        return CurrentObject?.Contact;
    }
}
