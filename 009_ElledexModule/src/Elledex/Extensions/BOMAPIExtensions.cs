/*
 * Copies a domain Contact into a flat ContactDto, one scalar per field, turning nested addresses,
 * lookup names, phone lists and categories into strings. A separate helper reports whether any of
 * five address parts has content.
 */
using System.Linq;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

namespace Elledex.Extensions
{
    public static class BOMAPIExtensions
    {
        /// <summary>
        /// Reads the contact once and builds a new DTO; the contact is not changed.
        /// </summary>
        public static ContactDto GetContactDTO(this Contact contact)
        {
            // A null contact gives a null DTO, so callers must handle null output.
            if (contact == null)
            {
                return null;
            }
            // A missing address or country leaves its DTO fields null. Some phone fields come from
            // dedicated properties; the others take the first PhoneNumbers entry of the matching
            // PhoneType, so later entries of that type are dropped. Categories become one string
            // joined with ";". Title joins Title and TitleAcademic with a space and trims it: "Dr"
            // and null give "Dr", and both null give an empty string, not null.
            var contactDto = new ContactDto
            {
                ElledexOid = contact.Oid.ToString(),
                OIContactID = contact.OIContactID,
                Birthday = contact.Birthday,
                Business2TelephoneNumber = contact.BusinessPhoneNumber2,
                BusinessAddressCity = contact.BusinessAddress?.City,
                BusinessAddressCountry = contact.BusinessAddress?.Country?.Name,
                BusinessAddressPostalCode = contact.BusinessAddress?.ZipPostal,
                BusinessAddressState = contact.BusinessAddress?.StateProvince,
                BusinessAddressStreet = contact.BusinessAddress?.Street,
                BusinessFaxNumber = contact.BusinessFaxNumber,
                BusinessTelephoneNumber = contact.BusinessPhoneNumber,
                Categories = contact.Categories != null ? string.Join(";", contact.Categories.Select(x => x.Name, true)) : null,
                CompanyMainTelephoneNumber = contact.PhoneNumbers?.FirstOrDefault(x => x.PhoneType == PhoneType.Office)?.Number,
                CompanyName = contact.CompanyName,
                CustomerID = contact.CustomerID,
                Department = contact.Department,
                Email1Address = contact.Email1Address,
                Email2Address = contact.Email2Address,
                Email3Address = contact.Email3Address,
                FileAs = contact.FileAs,
                FirstName = contact.FirstName,
                Home2TelephoneNumber = contact.PhoneNumbers?.FirstOrDefault(x => x.PhoneType == PhoneType.HomePhone2)?.Number,
                HomeAddressCity = contact.HomeAddress?.City,
                HomeAddressCountry = contact.HomeAddress?.Country?.Name,
                HomeAddressPostalCode = contact.HomeAddress?.ZipPostal,
                HomeAddressState = contact.HomeAddress?.StateProvince,
                HomeAddressStreet = contact.HomeAddress?.Street,
                HomeFaxNumber = contact.PhoneNumbers?.FirstOrDefault(x => x.PhoneType == PhoneType.HomeFax)?.Number,
                HomeTelephoneNumber = contact.HomePhoneNumber,
                HtmlBody = contact.Notes,
                JobTitle = contact.JobTitle?.Name,
                LastModificationTime = contact.UpdatedOn,
                LastName = contact.LastName,
                MiddleName = contact.MiddleName,
                MobileTelephoneNumber = contact.MobilePhoneNumber,
                OfficeLocation = contact.OfficeLocation,
                OtherAddressCity = contact.OtherAddress?.City,
                OtherAddressCountry = contact.OtherAddress?.Country?.Name,
                OtherAddressPostalCode = contact.OtherAddress?.ZipPostal,
                OtherAddressState = contact.OtherAddress?.StateProvince,
                OtherAddressStreet = contact.OtherAddress?.Street,
                OtherFaxNumber = contact.PhoneNumbers?.FirstOrDefault(x => x.PhoneType == PhoneType.OtherFax)?.Number,
                OtherTelephoneNumber = contact.OtherPhoneNumber,
                PrimaryTelephoneNumber = contact.PhoneNumbers?.FirstOrDefault(x => x.PhoneType == PhoneType.Primary)?.Number,
                Profession = contact.Profession?.Name,
                Suffix = contact.Suffix,
                Title = ((contact.Title ?? string.Empty) + " " + (contact.TitleAcademic ?? string.Empty)).Trim(),
                WebPage = contact.WebPage
            };
            return contactDto;
        }

        /// <summary>
        /// Returns true as soon as one of the five parts passes IsNotEmptyOrWhiteSpace. The ||
        /// chain stops at the first such part and checks them in the order listed.
        /// </summary>
        internal static bool HasAddressPart(string city, string state, string zip, string street, string country)
        {
            return city.IsNotEmptyOrWhiteSpace() || state.IsNotEmptyOrWhiteSpace() || zip.IsNotEmptyOrWhiteSpace() || street.IsNotEmptyOrWhiteSpace() || country.IsNotEmptyOrWhiteSpace();
        }

    }
}
