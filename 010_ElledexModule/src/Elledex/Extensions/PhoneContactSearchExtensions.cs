/*
 * Finds the Oids of contacts that own a phone number matching a free-form input number.
 * FindContacts parses the input with libphonenumber for a region. GetMatchingContactOids then
 * loads all stored numbers and narrows them by exact national number, by substring and by
 * libphonenumber match, retrying with the last digit replaced by 0 to 4. When that finds no
 * contact, GetContactOidsByMainLine treats the input as an extension dialled off a company main
 * line. The shared PhoneNumberUtil is set lazily in FindContacts, which must run before the
 * matching helpers use it.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects;
using PhoneNumbers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using PhoneNumber = PhoneNumbers.PhoneNumber;

namespace Elledex.Extensions;

public static partial class PhoneContactSearchExtensions
{
    /// <summary>
    /// Created on the first FindContacts call and reused by the matching filters in
    /// GetMatchingContactOids.
    /// </summary>
    static PhoneNumberUtil phoneUtil;
    /// <param name="os">ObjectSpace</param>
    /// <param name="inputNumber">Number to Look for</param>
    /// <param name="region">Region - default Germany</param>
    public static IEnumerable<Guid> FindContacts(this IObjectSpace os, string inputNumber, string region = "DE")
    {
        inputNumber = inputNumber.ExtractDigits();
        // Inputs left with fewer than two characters return no matches without parsing.
        if (string.IsNullOrWhiteSpace(inputNumber) || inputNumber.Length < 2)
            return [];
        phoneUtil ??= PhoneNumberUtil.GetInstance();

        PhoneNumber target;
        try
        {
            // A parse error yields an empty result instead of propagating; the region is used to
            // read numbers given without a country code.
            target = phoneUtil.Parse(inputNumber, region);
        }
        catch (Exception)
        {
            return [];
        }

        var numberOids = os.GetMatchingContactOids(target, region).ToArray();
        if (numberOids.Length == 0)
        {
            // The extracted digits are tried as an extension off a main line only when the
            // libphonenumber search finds no contact.
            numberOids = os.GetContactOidsByMainLine(inputNumber).ToArray();
        }

        return numberOids;
    }

    public static IEnumerable<string> GetMainLinePrefixes(string? digits)
    {
        if (string.IsNullOrEmpty(digits)) yield break;
        // Cuts 1 to 5 trailing digits, longest prefix first, and stops once fewer than 9 digits
        // would remain; 13 digits yield prefixes of length 12, 11, 10 and 9, while 9 digits or
        // fewer yield none.
        for (var cut = 1; cut <= 5; cut++)
        {
            var len = digits.Length - cut;
            if (len < 9) yield break;
            yield return digits.Substring(0, len);
        }
    }

    static IEnumerable<Guid> GetMatchingContactOids(this IObjectSpace os, PhoneNumber target, string region)
    {
        IEnumerable<Guid> numberOids = [];
        // NationalNumber holds the national significant digits without the country code, so the
        // matching below compares on those digits.
        var targetNumber = target.NationalNumber.ToString();
        if (targetNumber.IsNullOrEmpty()) return [];
        // All stored numbers are loaded into memory once, and every filter below runs on this
        // array.
        var items = os
            .GetObjectsQuery<Elledex.Module.BusinessObjects.PhoneNumber>()      // alle Nummern
            .Where(x => !string.IsNullOrEmpty(x.PureNumber))
            .Select(x => new
            {
                Oid = x.Oid,
                PureNumber = x.PureNumber
            })
            .ToArray();

        // A national number of at most 5 digits must equal a stored PureNumber exactly; a
        // substring test on so few digits would match widely.
        if (targetNumber.Length <= 5)
        {
            var part1 = items.Where(x => x.PureNumber.Equals(targetNumber))
                .Select(x => x.Oid, true)
                .ToList();

            if (part1.Any())
                numberOids = part1;
        }

        if (numberOids.Any() == false)
        {
            var results = items;
            // Shared by the first pass and each fallback pass: it reads target and targetNumber
            // and writes results and items.
            Action filterResults = () =>
            {
                results = items.Where(x => x.PureNumber.Contains(targetNumber)).ToArray();
                // A non-empty substring hit narrows items for good, including later fallback
                // passes; an empty hit leaves items unchanged.
                if (results.Any()) items = results; //falls alle raus gefiltert werden sollten, war es möglicherweise kein sub-string des suchbegriffs
                // With a single candidate the substring result stands; with more, each candidate
                // is kept only on an exact or national-number libphonenumber match.
                if (items.Length > 1)
                {
                    results = items.Where
                    (
                        c =>
                        {
                            try
                            {
                                string digits = c.PureNumber.ExtractDigits();
                                // Stored numbers whose digit count fails IsBetween(2,100) are
                                // skipped before parsing.
                                if (digits.Length.IsBetween(2,100) == false) return false;
                                var phoneNumber = phoneUtil.Parse(digits, region);
                                var matching = phoneUtil.IsNumberMatch(phoneNumber, target);
                                return matching is PhoneNumberUtil.MatchType.EXACT_MATCH or PhoneNumberUtil.MatchType.NSN_MATCH;
                            }
                            catch (NumberParseException)
                            {
                                return false;
                            }
                        }
                    )
                        .ToArray();
                }
            };
            filterResults();

            // Runs only when the first pass found nothing: for example, 301234567 is retried as
            // 301234560 through 301234564, stopping at the first variant that gives results.
            foreach (var fallback in results.Any() ? [] : GenerateFallbackNumbers(targetNumber, 5))
            {
                try
                {
                    target = phoneUtil.Parse(fallback, region);
                    targetNumber = target.NationalNumber.ToString();
                    filterResults();
                    if (results.Any())
                        break;
                }
                catch (NumberParseException)
                {
                    // Ignoriere ungültige Fallbacks
                }
            }
            // At most 100 phone-number Oids are passed on to the contact query.
            numberOids = results.Select(x => x.Oid, true).Take(100);
        }

        // Maps the matched phone-number Oids to the Oids of the contacts that own any of them.
        if (numberOids.Any())
            return os
                .GetObjectsQuery<Contact>()
                .Where(c => c.PhoneNumbers.Any(x => numberOids.Contains(x.Oid)))
                .Select(x => x.Oid).ToArray();
        return [];
    }
    /// <summary>
    /// Finds the contacts whose stored number is the company main line of a direct-dial number:
    /// the digits with 1 to 5 trailing extension digits cut off (see GetMainLinePrefixes), stored
    /// either as that prefix or as the prefix followed by the central "0". The longest prefix that
    /// matches wins.
    /// </summary>
    static IEnumerable<Guid> GetContactOidsByMainLine(this IObjectSpace os, string digits)
    {
        var prefixes = GetMainLinePrefixes(digits.ExtractDigits()).ToArray();
        if (prefixes.Length == 0) return [];
        var numbers = os
            .GetObjectsQuery<Elledex.Module.BusinessObjects.PhoneNumber>()
            .Where(x => !string.IsNullOrEmpty(x.PureNumber))
            .Select(x => new { x.Oid, Digits = x.PureNumber.ExtractDigits() })
            .ToArray();
        // Prefixes come longest first, so the first prefix with a stored match decides and shorter
        // prefixes are not tried.
        foreach (var prefix in prefixes)
        {
            var numberOids = numbers.Where(x => x.Digits == prefix || x.Digits == prefix + "0").Select(x => x.Oid).ToArray();
            if (numberOids.Length == 0) continue;
            return os
                .GetObjectsQuery<Contact>()
                .Where(c => c.PhoneNumbers.Any(x => numberOids.Contains(x.Oid)))
                .Select(x => x.Oid).ToArray();
        }
        return [];
    }

    static IEnumerable<string> GenerateFallbackNumbers(string original, int maxVariants)
    {
        // Drops the last character, so original must be non-empty; the empty check on targetNumber
        // before any call ensures this.
        var basePart = original[..^1];
        for (var i = 0; i < maxVariants; i++)
        {
            yield return basePart + i.ToString();
        }
    }
}
