using System;
using System.Linq;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers;

public partial class ContactImportTestKIController
{
    /// <summary>
    /// Writes one recognised contact block into the contact, all in the given object space: only
    /// the fields the block has a value for are set. The person's name is split at the last space
    /// (first names / last name), the address goes to the business address (created when
    /// missing), phone and fax are added when the contact lacks them, and text the recognition
    /// could not assign is appended to the notes.
    /// </summary>
    private static void ApplyContactEntryToContact(Contact contact, ContactEntry entry, IObjectSpace objectSpace, string unmatchedText)
    {
        if (contact is null || entry is null) return;

        if (entry.CompanyName.IsNotEmptyOrWhiteSpace())
            contact.CompanyName = entry.CompanyName.Trim();

        if (entry.FullName.IsNotEmptyOrWhiteSpace())
        {
            var name = entry.FullName.Trim();
            int lastSpace = name.LastIndexOf(' ');
            if (lastSpace > 0)
            {
                contact.FirstName = name.Substring(0, lastSpace).Trim();
                contact.LastName = name.Substring(lastSpace + 1).Trim();
            }
            else
            {
                contact.LastName = name;
            }
        }

        if (entry.Street.IsNotEmptyOrWhiteSpace() || entry.PostalCode.IsNotEmptyOrWhiteSpace() || entry.City.IsNotEmptyOrWhiteSpace())
        {
            var address = contact.BusinessAddress;
            if (address is null)
            {
                address = objectSpace.CreateObject<Address>();
                contact.BusinessAddress = address;
            }
            if (entry.Street.IsNotEmptyOrWhiteSpace()) address.Street = entry.Street.Trim();
            if (entry.PostalCode.IsNotEmptyOrWhiteSpace()) address.ZipPostal = entry.PostalCode.Trim();
            if (entry.City.IsNotEmptyOrWhiteSpace()) address.City = entry.City.Trim();
        }

        if (entry.Phone.IsNotEmptyOrWhiteSpace())
            contact.AddPhoneNumberIfMissing(objectSpace, entry.Phone.Trim(), PhoneType.Business, PhoneType.Business2);
        if (entry.Fax.IsNotEmptyOrWhiteSpace())
            contact.AddPhoneNumberIfMissing(objectSpace, entry.Fax.Trim(), PhoneType.FaxBusiness);

        if (entry.Email.IsNotEmptyOrWhiteSpace())
            contact.Email1Address = entry.Email.Trim();
        if (entry.Website.IsNotEmptyOrWhiteSpace())
            contact.WebPage = entry.Website.Trim();

        if (unmatchedText.IsNotEmptyOrWhiteSpace())
            contact.Notes = contact.Notes.IsEmptyOrWhiteSpace() ? unmatchedText.Trim() : contact.Notes + Environment.NewLine + unmatchedText.Trim();
    }
}
