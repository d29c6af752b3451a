/*
 * Imports an Outlook contact into an Elledex contact inside one object space. ImportContactDto
 * picks the target contact through a chain of lookups. It then copies only non-blank, trimmed
 * values, so empty text fields and address parts in the DTO leave stored data as it is. HasAddress
 * decides whether an address slot is touched at all, and FillAddress reuses or creates the Address
 * and resolves its country by name. Nothing is committed here: new contacts, addresses and
 * countries stay pending until the caller commits.
 */
using System;
using System.Linq;
using DevExpress.ExpressApp;
using Elledex.Mapi;
using Elledex.Module.BusinessObjects;

namespace Elledex.Extensions;

/// <summary>
/// Takes Outlook contacts (as ContactDto) into Elledex contacts.
/// </summary>
public static class ContactDtoImportExtensions
{
    /// <summary>
    /// Finds the contact the Outlook contact stands for (by its Elledex Oid, then its Outlook
    /// contact id, then its first e-mail address) or creates a new one, and writes the Outlook
    /// values into it: empty Outlook values leave the Elledex value unchanged. Phone numbers are
    /// added or retyped, addresses created when missing. The caller commits the object space.
    /// </summary>
    public static Contact ImportContactDto(this IObjectSpace os, ContactDto dto)
    {
        if (os is null) throw new ArgumentNullException(nameof(os));
        if (dto is null) throw new ArgumentNullException(nameof(dto));

        Contact? contact = null;
        // A missing or unparseable ElledexOid skips the key lookup. Each later lookup runs only
        // while no match has been found, so the Oid wins over the Outlook contact id, which wins
        // over the first e-mail address.
        if (Guid.TryParse(dto.ElledexOid, out var oid))
            contact = os.GetObjectByKey<Contact>(oid);
        if (contact is null && dto.OIContactID.IsNotEmptyOrWhiteSpace())
            contact = os.GetObjectsQuery<Contact>().FirstOrDefault(c => c.OIContactID == dto.OIContactID);
        // When several contacts share the address, FirstOrDefault takes whichever the query
        // returns first.
        if (contact is null && dto.Email1Address.IsNotEmptyOrWhiteSpace())
            contact = os.GetObjectsQuery<Contact>().FirstOrDefault(c => c.Email1Address == dto.Email1Address);
        // A new contact is created only when all three lookups fail.
        contact ??= os.CreateObject<Contact>();

        // Blank or whitespace values are skipped rather than assigned, so an Outlook field left
        // empty keeps the current Elledex value. Other values are trimmed, e.g. " Smith " becomes
        // "Smith".
        static void Set(string? value, Action<string> assign)
        {
            if (value.IsNotEmptyOrWhiteSpace())
                assign(value!.Trim());
        }

        Set(dto.Title, v => contact.Title = v);
        Set(dto.FirstName, v => contact.FirstName = v);
        Set(dto.MiddleName, v => contact.MiddleName = v);
        Set(dto.LastName, v => contact.LastName = v);
        Set(dto.Suffix, v => contact.Suffix = v);
        Set(dto.CompanyName, v => contact.CompanyName = v);
        Set(dto.Department, v => contact.Department = v);
        Set(dto.OfficeLocation, v => contact.OfficeLocation = v);
        Set(dto.FileAs, v => contact.FileAs = v);
        Set(dto.Email1Address, v => contact.Email1Address = v);
        Set(dto.Email2Address, v => contact.Email2Address = v);
        Set(dto.Email3Address, v => contact.Email3Address = v);
        Set(dto.WebPage, v => contact.WebPage = v);
        Set(dto.CustomerID, v => contact.CustomerID = v);
        // Storing the Outlook id lets a later import of the same contact be found by the second
        // lookup even without an Oid.
        Set(dto.OIContactID, v => contact.OIContactID = v);
        // Only years 1901 to 3999 are taken; for example DateTime.MinValue, year 1, is ignored and
        // the stored birthday stays.
        if (dto.Birthday is DateTime birthday && birthday.Year > 1900 && birthday.Year < 4000)
            contact.Birthday = birthday;

        // A slot is touched only when street, postal code or city has text; a state or country on
        // its own creates no address.
        if (HasAddress(dto.BusinessAddressStreet, dto.BusinessAddressPostalCode, dto.BusinessAddressCity))
            contact.BusinessAddress = FillAddress(os, contact.BusinessAddress, dto.BusinessAddressStreet, dto.BusinessAddressPostalCode, dto.BusinessAddressCity, dto.BusinessAddressState, dto.BusinessAddressCountry);
        if (HasAddress(dto.HomeAddressStreet, dto.HomeAddressPostalCode, dto.HomeAddressCity))
            contact.HomeAddress = FillAddress(os, contact.HomeAddress, dto.HomeAddressStreet, dto.HomeAddressPostalCode, dto.HomeAddressCity, dto.HomeAddressState, dto.HomeAddressCountry);
        if (HasAddress(dto.OtherAddressStreet, dto.OtherAddressPostalCode, dto.OtherAddressCity))
            contact.OtherAddress = FillAddress(os, contact.OtherAddress, dto.OtherAddressStreet, dto.OtherAddressPostalCode, dto.OtherAddressCity, dto.OtherAddressState, dto.OtherAddressCountry);

        // Each number is passed as it comes from the DTO, untrimmed and possibly empty; how empty
        // numbers are handled is left to AddOrUpdatePhoneNumber.
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.Business, dto.BusinessTelephoneNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.Business2, dto.Business2TelephoneNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.Office, dto.CompanyMainTelephoneNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.Primary, dto.PrimaryTelephoneNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.Mobile, dto.MobileTelephoneNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.HomePhone, dto.HomeTelephoneNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.HomePhone2, dto.Home2TelephoneNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.FaxBusiness, dto.BusinessFaxNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.HomeFax, dto.HomeFaxNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.OtherFax, dto.OtherFaxNumber, os);
        contact.PhoneNumbers.AddOrUpdatePhoneNumber(PhoneType.Other, dto.OtherTelephoneNumber, os);

        return contact;
    }

    private static bool HasAddress(string? street, string? postalCode, string? city)
        => street.IsNotEmptyOrWhiteSpace() || postalCode.IsNotEmptyOrWhiteSpace() || city.IsNotEmptyOrWhiteSpace();

    private static Address FillAddress(IObjectSpace os, Address? address, string? street, string? postalCode, string? city, string? state, string? country)
    {
        // A missing address is created in the same object space and returned, so the caller
        // assigns it to the right slot.
        address ??= os.CreateObject<Address>();
        if (street.IsNotEmptyOrWhiteSpace()) address.Street = street!.Trim();
        if (postalCode.IsNotEmptyOrWhiteSpace()) address.ZipPostal = postalCode!.Trim();
        if (city.IsNotEmptyOrWhiteSpace()) address.City = city!.Trim();
        if (state.IsNotEmptyOrWhiteSpace()) address.StateProvince = state!.Trim();
        if (country.IsNotEmptyOrWhiteSpace())
        {
            var name = country!.Trim();
            // Countries are matched by exact name. An unknown name creates a new Country, so two
            // spellings of one country become two records.
            var found = os.GetObjectsQuery<Country>().FirstOrDefault(c => c.Name == name);
            if (found is null)
            {
                found = os.CreateObject<Country>();
                found.Name = name;
            }
            address.Country = found;
        }
        return address;
    }
}
