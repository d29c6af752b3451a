/*
 * Parses vCard text into a new or existing Contact in an XPO/XAF object space.
 * TryImportOutlookContactRaw first joins folded and quoted-printable continuation lines. It then
 * scans each line once and collects name, company, e-mail, telephone and address values into a
 * VCardState. If no structured name was found, it derives one from FN. It then looks for a contact
 * with the same first name, last name and company, and otherwise creates a Contact with
 * PhoneNumber and Address children. Nothing here commits the object space, so saving or discarding
 * the created objects is up to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Helpers
{
    /// <summary>
    /// Helper class to import contact items (vCard content) and create
    /// a matching Elledex Contact business object.
    /// </summary>
    public static class OutlookContactImportHelper
    {
        /// <summary>
        /// Decodes quoted-printable encoded strings.
        /// </summary>
        private static string DecodeQuotedPrintableIfNeeded(string value, System.Text.Encoding encoding = null)
        {
            // Empty or blank input is returned unchanged.
            if (value.IsEmptyOrWhiteSpace())
                return value;
            if (encoding == null)
                encoding = System.Text.Encoding.UTF8;

            // Taken together, these tests return the value unchanged only when it contains no '='
            // at all; any '=' sends it through the byte decoder below.
            if (!value.Contains("=0D") && !value.Contains("=C3") && !value.Contains("=20") && !value.Contains("="))
                return value;

            try
            {
                var bytes = new System.IO.MemoryStream();
                using (var ms = bytes)
                {
                    // Output is collected as bytes and decoded with the given encoding only at the
                    // end. This way a multi-byte character spread over several =XX escapes comes
                    // back as one character.
                    for (int i = 0; i < value.Length; i++)
                    {
                        // An '=' followed by two hex digits becomes one byte, and the index then
                        // skips both digits; for example "=C3=BC" yields the two bytes 0xC3 0xBC,
                        // which UTF-8 decodes together.
                        if (value[i] == '=' && i + 2 < value.Length && char.IsAsciiHexDigit(value[i + 1]) && char.IsAsciiHexDigit(value[i + 2]))
                        {
                            var hex = value.Substring(i + 1, 2);
                            ms.WriteByte(Convert.ToByte(hex, 16));
                            i += 2;
                        }
                        else if (value[i] == '=' && i == value.Length - 1 || (value[i] == '=' && i + 1 < value.Length && value[i + 1] == '\n'))
                        {
                            // soft line break - skip
                            continue;
                        }
                        else
                        {
                            ms.WriteByte((byte)value[i]);
                        }
                    }
                    return encoding.GetString(ms.ToArray());
                }
            }
            catch
            {
                // Any exception during decoding falls back to the original undecoded text.
                return value;
            }
        }

        /// <summary>
        /// Add a phone number to a contact.
        /// </summary>
        private static void AddPhoneNumber(IObjectSpace uow, Contact contact, string number, List<string> types)
        {
            // Blank numbers are ignored, so no empty PhoneNumber object is created for them.
            if (number.IsEmptyOrWhiteSpace())
                return;

            // Lookup is case-insensitive, and several vCard type tokens collapse onto one
            // PhoneType; for example CELL, MOBILE and IPHONE all give Mobile.
            var phoneTypeMap = new Dictionary<string, PhoneType>(StringComparer.OrdinalIgnoreCase)
            {
                { "FAX", PhoneType.FaxBusiness },
                { "CELL", PhoneType.Mobile },
                { "MOBILE", PhoneType.Mobile },
                { "IPHONE", PhoneType.Mobile },
                { "HOME", PhoneType.HomePhone },
                { "WORK", PhoneType.Business },
                { "VOICE", PhoneType.Business },
                { "MAIN", PhoneType.Primary }
            };

            // The first token in list order that has a mapping wins, and a null list or a list
            // with no known token gives Other. Example: ["PREF","VOICE","CELL"] skips PREF and
            // stops at VOICE, giving Business.
            PhoneType phoneType = types?
                .Select(t => t.Trim().ToUpperInvariant())
                .Select(t => phoneTypeMap.TryGetValue(t, out var pt) ? pt : (PhoneType?)null)
                .FirstOrDefault(t => t != null) ?? PhoneType.Other;

            // The PhoneNumber is created in the same object space as the contact and attached
            // through the contact's PhoneNumbers collection.
            var phone = uow.CreateObject<PhoneNumber>();
            phone.PhoneType = phoneType;
            phone.Number = number;
            contact.PhoneNumbers.Add(phone);
        }

        /// <summary>
        /// Attempts to import a vCard payload.
        /// Returns a created/existing Contact or null if none found/parsed.
        /// </summary>
        public static Contact TryImportOutlookContactRaw(IObjectSpace os, string raw)
        {
            // Joins vCard continuation lines (starting with space or tab) to the preceding line
            static string UnfoldLinesLocal(string text)
            {
                if (text.IsEmptyOrWhiteSpace()) return text;
                // CRLF is normalised to LF before splitting, and blank segments are dropped below,
                // so empty lines never reach the property parser.
                var folded = text.Replace("\r\n", "\n").Split('\n');
                var unfolded = new List<string>();
                foreach (var segment in folded)
                {
                    if (segment.IsEmptyOrWhiteSpace()) continue;
                    // This is checked before the whitespace case. When the previous line is a
                    // quoted-printable property ending in '=', the next segment is joined as it
                    // is, even if it starts with a space.
                    if (unfolded.Count > 0 && unfolded[unfolded.Count - 1].EndsWith("=") && unfolded[unfolded.Count - 1].Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))
                    {
                        // Quoted-printable soft line break: drop the trailing "=" and join the next line
                        var prev = unfolded[unfolded.Count - 1];
                        unfolded[unfolded.Count - 1] = prev.Substring(0, prev.Length - 1) + segment;
                    }
                    else if (segment.StartsWith(" ") || segment.StartsWith("\t"))
                    {
                        // For a folded vCard line, leading whitespace is removed and the rest is
                        // appended; a continuation with no preceding line is discarded.
                        if (unfolded.Count > 0) unfolded[unfolded.Count - 1] += segment.TrimStart();
                    }
                    else
                    {
                        unfolded.Add(segment);
                    }
                }
                return string.Join("\n", unfolded);
            }

            // Blank payloads return null without touching the object space.
            if (raw.IsEmptyOrWhiteSpace()) return null;

            // Unwrap folded lines (vCard continuation lines)
            raw = UnfoldLinesLocal(raw);

            // Split into lines to parse vCard properties
            var lines = raw.Replace("\r\n", "\n").Split('\n');

            // VCardState is a struct held in a local, so its fields are assigned in place; the
            // telephone list starts empty so that each TEL line can append to it.
            var state = new VCardState
            {
                TelephoneNumbers = new List<(string value, List<string> types)>(),
                AddressRaw = null
            };

            // Properties are recognised by a case-insensitive prefix. A later N, FN, ORG, EMAIL or
            // ADR line overwrites the earlier value, while every TEL line is kept.
            foreach (var rawLine in lines)
            {
                if (rawLine.IsEmptyOrWhiteSpace()) continue;
                var line = rawLine.TrimEnd('\r');

                // N - structured name: Last;First;Middle;Prefix;Suffix
                if (line.StartsWith("N:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("N;", StringComparison.OrdinalIgnoreCase))
                {
                    // The value starts after the first colon, so parameters such as CHARSET or
                    // ENCODING before it are not part of the value.
                    var idx = line.IndexOf(':');
                    if (idx < 0) continue;
                    var rest = DecodeQuotedPrintableIfNeeded(line.Substring(idx + 1));
                    var parts = rest.Split(';');
                    // Fields are taken by position and missing ones stay null; the N value is
                    // passed through the quoted-printable decoder, like FN, ORG and ADR.
                    state.Last = parts.ElementAtOrDefault(0)?.Trim();
                    state.First = parts.ElementAtOrDefault(1)?.Trim();
                    state.Suffix = parts.ElementAtOrDefault(4)?.Trim();
                    // Index 2, the middle name, is not stored; index 3 becomes the prefix and
                    // index 4 the suffix.
                    state.Prefix = parts.ElementAtOrDefault(3)?.Trim();
                }
                // FN - formatted name
                else if (line.StartsWith("FN:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("FN;", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = line.IndexOf(':');
                    // FN is used only later, as a fallback when N gave neither a first nor a last
                    // name.
                    if (idx >= 0) state.FormattedName = DecodeQuotedPrintableIfNeeded(line.Substring(idx + 1).Trim());
                }
                // ORG - organization
                else if (line.StartsWith("ORG:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("ORG;", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = line.IndexOf(':');
                    // Only the first ';'-separated component is kept, so "Firm;Unit" stores
                    // "Firm".
                    if (idx >= 0) state.Company = DecodeQuotedPrintableIfNeeded(line.Substring(idx + 1).Trim()).Split(';')[0].Trim();
                }
                // EMAIL;TYPE=INTERNET:...
                else if (line.StartsWith("EMAIL", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = line.IndexOf(':');
                    // The e-mail value is taken verbatim, without quoted-printable decoding.
                    if (idx >= 0) state.Email = line.Substring(idx + 1).Trim();
                }
                // TEL;TYPE=WORK,VOICE:+49111
                else if (line.StartsWith("TEL", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = line.IndexOf(':');
                    if (idx >= 0)
                    {
                        // m holds the property name plus its parameters, for example
                        // "TEL;TYPE=WORK,VOICE".
                        var m = line.Substring(0, idx);
                        var val = line.Substring(idx + 1).Trim();
                        // Extract types: TYPE=WORK and/or TYPE=VOICE etc.
                        var tstrings = m.Split(';').Skip(1)
                             .SelectMany(p => p.StartsWith("TYPE=", StringComparison.OrdinalIgnoreCase)
                                ? p.Substring(5).Split(',')
                                : new[] { p })
                                .Select(t => t.Trim().ToUpperInvariant())
                            .Where(t => t.IsNotEmptyOrWhiteSpace())
                            .ToList();
                        // Example: "TEL;TYPE=WORK,VOICE:+49111" stores ("+49111", [WORK, VOICE]),
                        // while a line like "TEL;CELL:..." keeps the bare parameter CELL as a
                        // type. Mapping to PhoneType happens later in AddPhoneNumber.
                        state.TelephoneNumbers.Add((val, tstrings));
                    }
                }
                // ADR;TYPE=WORK:POBox;ExtendedAddress;Street;Locality; Region;PostalCode;Country
                else if (line.StartsWith("ADR", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = line.IndexOf(':');
                    if (idx >= 0)
                    {
                        // The decoded value keeps all its ';'-separated components and is split
                        // only when the contact is built.
                        var a = DecodeQuotedPrintableIfNeeded(line.Substring(idx + 1).Trim());
                        state.AddressRaw = a;
                    }
                }
            }

            // If the vCard sent with only FN we need to populate First/Last
            if (string.IsNullOrWhiteSpace(state.First) && string.IsNullOrWhiteSpace(state.Last) && !string.IsNullOrWhiteSpace(state.FormattedName))
            {
                // Words are split on spaces, and a leading salutation or title becomes Prefix. A
                // single remaining word becomes First; with two or more, the first and last words
                // are used and any middle words are dropped. Example: "Prof. A B C" gives Prefix
                // "Prof.", First "A" and Last "C".
                List<string> nameParts = state.FormattedName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                string[] prefixes = { "Herr", "Frau", "Dr.", "Dr", "Prof.", "Prof" };
                if (nameParts.Count > 0 && prefixes.Contains(nameParts[0], StringComparer.OrdinalIgnoreCase)) { state.Prefix = nameParts[0]; nameParts.RemoveAt(0); }
                if (nameParts.Count == 1) state.First = nameParts[0];
                else if (nameParts.Count >= 2) { state.First = nameParts.First(); state.Last = nameParts.Last(); }
            }

            // Returns null unless at least one usable field was found; an FN that holds only a
            // title also ends here.
            if (state.First.IsNotEmptyOrWhiteSpace() || state.Last.IsNotEmptyOrWhiteSpace() || state.Email.IsNotEmptyOrWhiteSpace() || state.Company.IsNotEmptyOrWhiteSpace() || (state.TelephoneNumbers != null && state.TelephoneNumbers.Count > 0) || state.AddressRaw.IsNotEmptyOrWhiteSpace())
            {
                // try to find existing contact by name/company
                if (!state.First.IsEmptyOrWhiteSpace() || !state.Last.IsEmptyOrWhiteSpace() || !state.Company.IsEmptyOrWhiteSpace())
                {
                    // An existing contact is reused only when FirstName, LastName and CompanyName
                    // all match together. It is then returned as it is, and the card's e-mail,
                    // phones and address are not applied to it.
                    var existing = os.GetObjectsQuery<Contact>().FirstOrDefault(c => c.FirstName == state.First && c.LastName == state.Last && c.CompanyName == state.Company);
                    if (existing != null)
                    {
                        return existing;
                    }
                }

                // When there is no match, or the card had only e-mail, phone or address data, a
                // new Contact is always created.
                var contact = os.CreateObject<Contact>();
                contact.FirstName = state.First;
                contact.LastName = state.Last;
                contact.CompanyName = state.Company;
                contact.Email1Address = state.Email;
                if (state.Prefix.IsNotEmptyOrWhiteSpace()) contact.Title = state.Prefix; // using title for Prefix
                if (state.Suffix.IsNotEmptyOrWhiteSpace()) contact.Suffix = state.Suffix;

                // Phone numbers - try to map to contact fields
                if (state.TelephoneNumbers != null)
                {
                    // Each TEL entry becomes its own PhoneNumber, in card order.
                    foreach (var tel in state.TelephoneNumbers)
                        AddPhoneNumber(os, contact, tel.value, tel.types);
                }

                if (state.AddressRaw.IsNotEmptyOrWhiteSpace())
                {
                    // ADR format: POBox;Extended;Street;City;Region;PostalCode;Country
                    var addressParts = state.AddressRaw.Split(';');
                    // The address is always stored as the business address, whatever TYPE the ADR
                    // line carried; PO box, extended address and region (indexes 0, 1 and 4) are
                    // not stored.
                    contact.BusinessAddress = os.CreateObject<Address>();
                    contact.BusinessAddress.Street = addressParts.ElementAtOrDefault(2)?.Trim();
                    contact.BusinessAddress.City = addressParts.ElementAtOrDefault(3)?.Trim();
                    contact.BusinessAddress.ZipPostal = addressParts.ElementAtOrDefault(5)?.Trim();
                    // The country text goes through BOExtensions.GetOrCreateCountry; a card with
                    // fewer than seven components passes null to it.
                    contact.BusinessAddress.Country = BOExtensions.GetOrCreateCountry(os, addressParts.ElementAtOrDefault(6)?.Trim());
                }

                return contact;
            }

            return null;
        }

        /// <summary>
        /// vCard parsing temporary state.
        /// </summary>
        private struct VCardState
        {
            /// <summary>
            /// Every field is filled independently by the parser and may stay null; AddressRaw
            /// holds the decoded ADR value, still unsplit.
            /// </summary>
            public string First, Last, Prefix, Suffix, FormattedName, Company, Email, AddressRaw;
            /// <summary>
            /// Each entry pairs the number text with the upper-cased type tokens taken from its TEL
            /// parameters.
            /// </summary>
            public List<(string value, List<string> types)> TelephoneNumbers;
        }

        /// <summary>
        /// Public API: Read a .vcf file and import its content into a Contact.
        /// </summary>
        public static Contact TryImportOutlookContactFromFile(IObjectSpace os, string filePath, Func<string, string, string, Contact> duplicateFinder = null)
        {
            // Only paths ending in .vcf (in any case) are read; other paths return null, and
            // exceptions from File.ReadAllText are not caught here.
            if (filePath.IsEmptyOrWhiteSpace() || !filePath.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase)) return null;
            var text = File.ReadAllText(filePath);
            return TryImportOutlookContactRaw(os, text);
        }
    }
}
