using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// Reading contact data and addresses from clipboard text (e.g. a copied e-mail signature, or
    /// an address copied with Ctrl+C in the format "Street, Zip City, Country").
    /// </summary>
    public partial class ContactCaptureAndAddressController
    {
        /// <summary>
        /// "12345 Berlin", "D-12345 Berlin", "CH 8000 Zürich": optional country code, a 4 or 5 digit
        /// postal code and the city.
        /// </summary>
        private static readonly Regex ZipCityRegex = new Regex(@"^(?:(?<cc>[A-Z]{1,3})\s*-?\s*)?(?<zip>\d{4,5})\s+(?<city>\S.*)$");

        private static readonly Regex EmailRegex = new Regex(@"[\w.%+\-]+@[\w.\-]+\.[A-Za-z]{2,}");

        private static readonly Regex WebRegex = new Regex(@"(?:https?://|www\.)[^\s,;]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Requires a digit at both ends and at least seven characters, with an optional + or 00
        /// prefix; digits inside words or after "@" are skipped.
        /// </summary>
        private static readonly Regex ClipboardPhoneRegex = new Regex(@"(?<![\w@])(?:\+|00)?\d[\d\s/().\-]{5,}\d");

        /// <summary>
        /// Fills the current contact from the clipboard text: e-mail addresses and the web page
        /// only where the field is still empty, phone numbers the contact does not have yet (the
        /// kind taken from the words in their line), and the business address when the text holds
        /// a postal code line.
        /// </summary>
        private void SetOrRefreshContactDataFormClipboard()
        {
            var contact = CurrentObject;
            if (contact == null || !Clipboard.ContainsText())
                return;

            var text = Clipboard.GetText(TextDataFormat.UnicodeText);
            if (text.IsEmptyOrWhiteSpace())
                return;

            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

            foreach (Match mail in EmailRegex.Matches(text))
            {
                var address = mail.Value.Trim('.');
                if (StringComparer.OrdinalIgnoreCase.Equals(contact.Email1Address, address) || StringComparer.OrdinalIgnoreCase.Equals(contact.Email2Address, address) || StringComparer.OrdinalIgnoreCase.Equals(contact.Email3Address, address))
                    continue;
                if (contact.Email1Address.IsEmptyOrWhiteSpace())
                    contact.Email1Address = address;
                else if (contact.Email2Address.IsEmptyOrWhiteSpace())
                    contact.Email2Address = address;
                else if (contact.Email3Address.IsEmptyOrWhiteSpace())
                    contact.Email3Address = address;
            }

            if (contact.WebPage.IsEmptyOrWhiteSpace())
            {
                var web = lines.Select(l => WebRegex.Match(l)).FirstOrDefault(m => m.Success && !m.Value.Contains("@"));
                if (web != null)
                    contact.WebPage = web.Value;
            }

            foreach (var line in lines)
            {
                // E-mail and web lines hold no phone numbers, but may hold digit runs.
                if (EmailRegex.IsMatch(line) || WebRegex.IsMatch(line))
                    continue;
                var types = GetPhoneTypesForLine(line);
                foreach (Match phone in ClipboardPhoneRegex.Matches(line))
                {
                    // A postal code line such as "12345 Berlin" is no phone number.
                    if (ZipCityRegex.IsMatch(line) && line.StartsWith(phone.Value, StringComparison.Ordinal))
                        continue;
                    contact.AddPhoneNumberIfMissing(ObjectSpace, phone.Value.Trim(), types);
                }
            }

            if (lines.Any(l => ZipCityRegex.IsMatch(l)))
            {
                var address = contact.BusinessAddress;
                if (address == null)
                {
                    address = ObjectSpace.CreateObject<Address>();
                    contact.BusinessAddress = address;
                }
                ParseAndFillAddress(address, string.Join(Environment.NewLine, lines.Where(l => !EmailRegex.IsMatch(l) && !WebRegex.IsMatch(l) && !ClipboardPhoneRegex.IsMatch(l) || ZipCityRegex.IsMatch(l))));
            }

            View.Refresh();
        }

        /// <summary>
        /// The phone slots a number goes to, by the words in its line: fax, mobile, private, else
        /// business. The first slot the contact does not use yet is taken.
        /// </summary>
        private static PhoneType[] GetPhoneTypesForLine(string line)
        {
            var l = line.ToLowerInvariant();
            if (l.Contains("fax")) return new[] { PhoneType.FaxBusiness, PhoneType.HomeFax };
            if (l.Contains("mobil") || l.Contains("handy") || l.Contains("cell")) return new[] { PhoneType.Mobile, PhoneType.MobileHome };
            if (l.Contains("privat") || l.Contains("home")) return new[] { PhoneType.HomePhone, PhoneType.HomePhone2 };
            return new[] { PhoneType.Business, PhoneType.Business2 };
        }

        /// <summary>
        /// Parses address text into the address: lines or comma separated parts, the part with the
        /// postal code gives zip and city, the part before it the street, and the part after it
        /// (or a country code in front of the postal code, e.g. "D-12345") the country. Without a
        /// postal code part, the first part becomes the street.
        /// </summary>
        private void ParseAndFillAddress(Address address, string text)
        {
            if (address == null || text.IsEmptyOrWhiteSpace())
                return;

            var parts = text.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (parts.Count == 0)
                return;

            int zipIndex = parts.FindIndex(p => ZipCityRegex.IsMatch(p));
            if (zipIndex < 0)
            {
                address.Street = parts[0];
                return;
            }

            var match = ZipCityRegex.Match(parts[zipIndex]);
            address.ZipPostal = match.Groups["zip"].Value;
            address.City = match.Groups["city"].Value.Trim();
            if (zipIndex > 0)
                address.Street = parts[zipIndex - 1];

            string? countryName = null;
            if (zipIndex + 1 < parts.Count)
                countryName = GetCountryFromCountryCode(parts[zipIndex + 1]);
            else if (match.Groups["cc"].Success)
                countryName = GetCountryFromCountryCode(match.Groups["cc"].Value);

            if (countryName.IsNotEmptyOrWhiteSpace())
            {
                var country = ObjectSpace.GetObjectsQuery<Country>().FirstOrDefault(c => c.Name == countryName);
                if (country == null)
                {
                    country = ObjectSpace.CreateObject<Country>();
                    country.Name = countryName;
                }
                address.Country = country;
            }
        }
    }
}
