/*
 * Connects calendar appointments and address-book contacts to the Lexware web API for master-data
 * lookup and invoice creation. Contacts and articles are matched against full lists loaded page by
 * page and cached per instance for an hour; if no unique match is found, they are created only
 * when the configuration allows it. CreateInvoiceForAppointmentsAsync is the main path: it turns
 * appointments into line items (activity hours, an optional inclusive-minutes allowance, travel
 * costs, expenses), cleans and sorts them, resolves address and payment terms, then returns a
 * preview or posts the invoice. Small nested types carry the dry-run preview and format it as
 * text.
 */
using DevExpress.ExpressApp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Elledex.Module.Helpers;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.BusinessObjects.Config;


namespace Elledex.Module {

    /// <summary>
    /// Holds per-instance state: the API client, two time-limited caches and two flags read once
    /// from the global configuration. Configuration changes therefore take effect only in a new
    /// instance, and separate instances never share their caches.
    /// </summary>
    public class LexwareService {
        /// <summary>
        /// Every HTTP call goes through this client; it is built once in the constructor with the
        /// configured API key.
        /// </summary>
        private readonly LexwareApiClient _client;

        // Caching
        private List<ArticleDto> _articleCache;
        /// <summary>
        /// UTC time of the last full article load; compared with _cacheLifetime in
        /// LoadAllArticlesAsync.
        /// </summary>
        private DateTime _articleCacheTimestamp;
        /// <summary>
        /// Both caches expire 60 minutes after their last reload; a fresh load resets the
        /// timestamp.
        /// </summary>
        private readonly TimeSpan _cacheLifetime = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Contacts created by this service are not added to this list, so they are only seen after
        /// the cache expires or in a new instance.
        /// </summary>
        private List<ContactDto> _contactCache;
        private DateTime _contactCacheTimestamp;

        /// <summary>
        /// True when master-data creation is switched off in the configuration; a failed lookup
        /// then throws instead of creating, and ValidateInvoiceRequest skips its address checks.
        /// </summary>
        private bool dontCreateMasterdataAndContactsInLexware;
        /// <summary>
        /// Controls whether appointment subjects and travel details are written into line-item
        /// descriptions.
        /// </summary>
        private bool fillDescriptionsInLexware;

        /// <summary>
        /// onRetry is passed straight to the API client; the client decides when to call it.
        /// </summary>
        public LexwareService(Action<int, int> onRetry = null) {
            var cfg = GlobalConfig.Instance;
            _client = new LexwareApiClient(cfg.LexwareAPIKey, onRetry);
            dontCreateMasterdataAndContactsInLexware = cfg.LexwareCreateMasterData == false;
            fillDescriptionsInLexware = cfg.LexwareFillDescriptions;
        }

        #region Contacts

        /// <summary>
        /// Returns the first unique match from a fixed order of checks: customer number, company
        /// name, person name, then email. A check that finds zero or several contacts moves on to
        /// the next one. If nothing matches uniquely, the method creates the contact or throws when
        /// creation is disabled.
        /// </summary>
        public async Task<ContactDto> FindOrCreateContactAsync(Contact contact) {
            if (contact == null)
                throw new ArgumentNullException(nameof(contact));

            var email = contact.Email1Address?.Trim().ToLower();
            var company = contact.CompanyName?.Trim();
            var first = contact.FirstName?.Trim();
            var last = contact.LastName?.Trim();

            // An empty or missing company falls back to the person name.
            string fullName = company.IsNotEmptyOrWhiteSpace() ? company : $"{first} {last}".Trim();

            bool isCompany = company.IsNotEmptyOrWhiteSpace();
            // A person needs both names; a contact with only a first name and no company fails the
            // check below.
            bool isPerson = !isCompany && first.IsNotEmptyOrWhiteSpace() && last.IsNotEmptyOrWhiteSpace();

            if (!isCompany && !isPerson)
                throw new UserFriendlyException("Für Lexware muss entweder eine Firma ODER Vor- und Nachname angegeben sein.");

            // Uses the cached contact list when it is younger than an hour, so no request is made
            // in that case.
            var allContacts = await LoadAllContactsAsync();

            // Kundennummer prüfen
            if (contact.CustomerID.IsNotEmptyOrWhiteSpace()) {
                // Normalize strips case, spaces, hyphens and underscores, so "K-00 12" and "k0012"
                // compare equal against both the customer number and the contact number.
                var customerIdNorm = Normalize(contact.CustomerID);

                var matchesByCustomerId = allContacts
                    .Where(c =>
                        Normalize(c.CustomerNumber?.ToString()) == customerIdNorm ||
                        Normalize(c.Number?.ToString()) == customerIdNorm)
                    .ToList();

                if (matchesByCustomerId.Count == 1)
                    return matchesByCustomerId.First();

                // Several contacts share the number: the name is used as a tie-breaker. If that
                // still does not give one match and creation is allowed, control falls through to
                // the name and email checks.
                if (matchesByCustomerId.Count > 1) {
                    // Mehrdeutig → z. B. nach Name filtern, falls möglich
                    var narrowed = matchesByCustomerId
                        .Where(c =>
                            string.Equals(c.Company?.Name?.Trim(), fullName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals((c.Person?.FirstName + " " + c.Person?.LastName).Trim(), fullName, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (narrowed.Count == 1)
                        return narrowed.First();

                    if (dontCreateMasterdataAndContactsInLexware)
                        throw new UserFriendlyException($"Kontakt mit Kundennummer '{contact.CustomerID}' ist nicht eindeutig zuordenbar.");
                }
            }

            // Firma
            if (isCompany) {
                // Company names are compared trimmed and case-insensitively; two Lexware companies
                // with the same name count as no match.
                var matches = allContacts
                    .Where(c => string.Equals(c.Company?.Name?.Trim(), company, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matches.Count == 1)
                    return matches.First();
            }

            // Person
            if (isPerson) {
                // Builds "First Last" from the Lexware person and compares it with fullName, which
                // for a person is also "first last".
                var matches = allContacts
                    .Where(c =>
                        string.Equals((c.Person?.FirstName + " " + c.Person?.LastName).Trim(), fullName,
                            StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matches.Count == 1)
                    return matches.First();
            }

            // E-Mail
            if (email.IsNotEmptyOrWhiteSpace()) {
                var matches = allContacts
                    .Where(c =>
                        string.Equals(c.Email?.Trim().ToLower(), email, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (matches.Count == 1)
                    return matches.First();
            }

            // Keine Kontakte in Lexware anlegen, wenn das Anlegen von Stammdaten deaktiviert ist
            if (dontCreateMasterdataAndContactsInLexware) {
                // Reached only when every check found zero or several candidates.
                throw new UserFriendlyException(
                    $"Kontakt '{fullName}' konnte nicht eindeutig in Lexware gefunden werden.");
            }

            return await CreateContactAsync(contact);
        }

        /// <summary>
        /// Posts a new customer contact, then re-reads it by id so the caller gets the full server
        /// object, including addresses, instead of the short create response.
        /// </summary>
        public async Task<ContactDto> CreateContactAsync(Contact outlook) {
            if (outlook == null)
                throw new ArgumentNullException(nameof(outlook));

            var company = outlook.CompanyName?.Trim();
            var first = outlook.FirstName?.Trim();
            var last = outlook.LastName?.Trim();

            var fullName = company.IsNotEmptyOrWhiteSpace() ? company : $"{first} {last}".Trim();

            bool isCompany = company.IsNotEmptyOrWhiteSpace();
            bool isPerson = !isCompany && first.IsNotEmptyOrWhiteSpace() && last.IsNotEmptyOrWhiteSpace();

            AddressDto address = null;

            // The address is sent only when street, postal code and city are all non-blank;
            // otherwise the contact is created without one.
            if (outlook.MailingAddress is { } ptrcadr
                && ptrcadr.Street.IsNotEmptyOrWhiteSpace()
                && ptrcadr.ZipPostal.IsNotEmptyOrWhiteSpace()
                && ptrcadr.City.IsNotEmptyOrWhiteSpace()) {
                // Adresse nur anlegen, wenn alle Pflichtfelder vorhanden sind
                address = new AddressDto() {
                    Name = fullName,
                    Street = ptrcadr.Street,
                    Zip = ptrcadr.ZipPostal,
                    City = ptrcadr.City,
                    CountryCode = MapCountry(ptrcadr.Country?.Name)
                };
            }

            // Version 0 and customer number 0 mark a new record; the company or person part is
            // left null depending on which kind the names describe.
            var request = new ContactCreateRequest() {
                Version = 0,
                Roles = new ContactRoles() {
                    Customer = new ContactCustomerRole() {
                        Number = 0 // Lexware wird die Nummer selbst vergeben
                    }
                },
                Company = isCompany
                    ? new ContactCompany { Name = company }
                    : null,
                Person = isPerson
                    ? new ContactPersonDto {
                        Salutation = null,
                        FirstName = first,
                        LastName = last
                    }
                    : null,
                Note = "",
                Address = address
            };

            // KONTAKT ANLEGEN
            var createResult = await _client.PostAsync<ContactCreateRequest, ContactDto>("contacts", request);

            // ECHTES OBJEKT LADEN (Addresses!)
            var fullContact = await _client.GetAsync<ContactDto>($"contacts/{createResult.Id}");

            return fullContact;
        }

        /// <summary>
        /// Fetches the contact's address sub-resource directly, without using the contact cache.
        /// </summary>
        public async Task<ContactAddressDto> GetContactAddressAsync(string contactId) {
            return await _client.GetAsync<ContactAddressDto>($"contacts/{contactId}/address");
        }

        /// <summary>
        /// Returns null unless street, postal code and city are all non-blank. The name falls back
        /// to "First Last" when no company is set.
        /// </summary>
        private AddressDto BuildAddressFromOutlook(Contact outlook) {
            if (outlook?.MailingAddress == null)
                return null;

            var street = outlook.MailingAddress.Street;
            var zip = outlook.MailingAddress.ZipPostal;
            var city = outlook.MailingAddress.City;

            // Lexware ist hier absolut konsistent: alle drei MÜSSEN vorhanden sein
            if (street.IsEmptyOrWhiteSpace() ||
                zip.IsEmptyOrWhiteSpace() ||
                city.IsEmptyOrWhiteSpace()) {
                return null;
            }

            return new AddressDto {
                Street = street,
                Zip = zip,
                City = city,
                CountryCode = MapCountry(outlook.MailingAddress.Country?.Name),
                Name = outlook.CompanyName.IsNotEmptyOrWhiteSpace() ? outlook.CompanyName : $"{outlook.FirstName} {outlook.LastName}"
            };
        }

        /// <summary>
        /// Picks the invoice address in this order: the Lexware billing address, then the mailing
        /// address from the local contact; if neither exists it throws. The name always comes from
        /// the local contact (or "Unbekannter Kunde" when that is null), never from Lexware.
        /// </summary>
        private async Task<AddressDto> ResolveInvoiceAddressAsync(ContactDto customer, Contact outlookContact) {
            // Name für die Rechnung
            string fallbackName = outlookContact != null
                ? (outlookContact.CompanyName.IsNotEmptyOrWhiteSpace() ? outlookContact.CompanyName : $"{outlookContact.FirstName} {outlookContact.LastName}".Trim())
                : "Unbekannter Kunde";
            
            
            // 1. Billing Address bevorzugen
            if (customer.BillingAddress != null) {
                return new AddressDto() {
                    ContactId = customer.Id,
                    Name = fallbackName,
                    Street = customer.BillingAddress.Street,
                    Zip = customer.BillingAddress.Zip,
                    City = customer.BillingAddress.City,
                    CountryCode = customer.BillingAddress.CountryCode
                };
            }

            // 2. Outlook MailingAddress prüfen
            var built = BuildAddressFromOutlook(outlookContact);
            if (built != null) {
                // Name aus Outlook übernehmen, falls gesetzt
                if (built.Name.IsEmptyOrWhiteSpace())
                    built.Name = fallbackName;

                return built;
            }

            // 3. KEINE gültige Adresse verfügbar → Abbruch
            throw new UserFriendlyException("Für die Rechnung wird eine Adresse benötigt.");
        }

        #endregion
        #region Articles

        /// <summary>
        /// Looks up an article by three exact, case-sensitive checks in turn: the note marker, then
        /// the description, then the title. Each check returns only on a single hit. Several title
        /// hits throw; several marker or description hits fall through to the next check. If
        /// nothing is found, the article is created or the call throws when creation is disabled.
        /// </summary>
        public async Task<ArticleDto> FindOrCreateArticleAsync(string title, string unitName, decimal netPrice = 0, int taxRate = 19) {
            if (title.IsEmptyOrWhiteSpace())
                throw new UserFriendlyException("Der Artikelname darf nicht leer sein.");

            var articles = await LoadAllArticlesAsync();

            var marker = "Elledex-Activity:" + title;

            // 1) Exakte Zuordnung über Marker (robusteste Strategie)
            var markerMatches = articles
                .Where(a => string.Equals(a.Note?.Trim(),
                    marker,
                    StringComparison.Ordinal))
                .ToList();

            if (markerMatches.Count == 1)
                return markerMatches.First();

            // 2) Exakte Zuordnung über Description (Fallback für Altartikel)
            var descriptionMatches = articles
                .Where(a => string.Equals(a.Description?.Trim(),
                    title.Trim(),
                    StringComparison.Ordinal))
                .ToList();

            if (descriptionMatches.Count == 1)
                return descriptionMatches.First();

            // 3) Exakte Zuordnung über Titel (selten, aber sinnvoll)
            var titleMatches = articles
                .Where(a => string.Equals(a.Title?.Trim(),
                    title.Trim(),
                    StringComparison.Ordinal))
                .ToList();

            if (titleMatches.Count == 1)
                return titleMatches.First();

            // 4) Mehrere Treffer → Mehrdeutigkeit → Abbruch
            if (titleMatches.Count > 1)
                throw new UserFriendlyException(
                    $"Der Artikel '{title}' ist nicht eindeutig zuordenbar.");

            // 5) Kein Treffer → ggf. automatisch anlegen
            if (dontCreateMasterdataAndContactsInLexware)
                throw new UserFriendlyException(
                    $"Artikel '{title}' konnte nicht in Lexware gefunden werden.");

            // The new article is appended to the cache (if one is loaded), so a second lookup in
            // the same run finds it without a reload.
            var created = await CreateArticleAsync(title,
                unitName,
                netPrice,
                taxRate);
            _articleCache?.Add(created);
            return created;
        }


        /// <summary>
        /// Activity-based overload: uses the trimmed activity name as the title, "h" as the unit
        /// and CostRate as the net price, with the default tax rate of 19.
        /// </summary>
        public async Task<ArticleDto> FindOrCreateArticleAsync(Activity activity) {

            if (activity == null)
                throw new ArgumentNullException(nameof(activity));

            var title = activity.Name?.Trim();
            if (title.IsEmptyOrWhiteSpace())
                throw new UserFriendlyException(
                    "Die Activity hat keinen gültigen Namen für den Artikel.");

            return await FindOrCreateArticleAsync(title, "h", activity.CostRate);
        }

        /// <summary>
        /// Creates a service article whose title and description are both the given title. The
        /// article number is the title in upper case with spaces as underscores, e.g. "Beratung vor
        /// Ort" gives "BERATUNG_VOR_ORT". After the POST, the full article is re-read by id.
        /// </summary>
        public async Task<ArticleDto> CreateArticleAsync(string title, string unitName, decimal netPrice, int taxRate) {
            var note = @$"Elledex-Activity:""{title}""";

            var request = new ArticleCreateRequest {
                Title = title,
                Description = title,
                Note = note,
                Type = LexwareArticleType.SERVICE,
                UnitName = unitName,
                ArticleNumber = title.ToUpperInvariant().Replace(" ", "_"),
                Price = new ArticlePrice(netPrice, taxRate)
            };

            // Artikel anlegen
            var createResult = await _client.PostAsync<ArticleCreateRequest, ArticleMetaDto>("articles", request);

            // vollständigen Artikel laden
            var fullArticle = await _client.GetAsync<ArticleDto>($"articles/{createResult.Id}");

            return fullArticle;
        }

        #endregion
        #region Document Validation

        /// <summary>
        /// Throws a user-facing message for the first problem it finds. It runs only before a real
        /// post, never in a dry run.
        /// </summary>
        private void ValidateInvoiceRequest(InvoiceCreateRequest req) {
            if (req.ContactId.IsEmptyOrWhiteSpace())
                throw new UserFriendlyException("ContactId fehlt.");

            // The address is required only when master-data creation is enabled; with creation
            // disabled, an invoice may be sent without an address.
            if (dontCreateMasterdataAndContactsInLexware == false) {
                if (req.Address == null)
                    throw new UserFriendlyException("Adresse fehlt.");

                if (req.Address.Street.IsEmptyOrWhiteSpace())
                    throw new UserFriendlyException("Adresse: Straße fehlt.");
                if (req.Address.Zip.IsEmptyOrWhiteSpace())
                    throw new UserFriendlyException("Adresse: PLZ fehlt.");
                if (req.Address.City.IsEmptyOrWhiteSpace())
                    throw new UserFriendlyException("Adresse: Ort fehlt.");
                if (req.Address.CountryCode.IsEmptyOrWhiteSpace())
                    throw new UserFriendlyException("Adresse: Ländercode fehlt.");
            }

            if (req.LineItems == null || req.LineItems.Count == 0)
                throw new UserFriendlyException("Keine Rechnungspositionen vorhanden.");

            // Every item needs a name; text-only items skip the quantity, price, tax and currency
            // checks.
            foreach (var li in req.LineItems) {
                if (li.Name.IsEmpty())
                    throw new UserFriendlyException($"Position '{li.Description}' hat keinen Namen.");

                // Engine-Position → Lexware-Line-Item
                // → Preis, Menge, Währung prüfen
                if (li.Type != LineItemType.text) {
                    if (li.Quantity <= 0)
                        throw new UserFriendlyException($"Position '{li.Description.IfEmptyOrWhiteSpace(li.Name)}' hat ungültige Menge.");
                    if (li.UnitPrice == null)
                        throw new UserFriendlyException($"Position '{li.Description.IfEmptyOrWhiteSpace(li.Name)}' hat keinen Preis.");
                    if (li.UnitPrice.NetAmount < 0)
                        throw new UserFriendlyException($"Position '{li.Description.IfEmptyOrWhiteSpace(li.Name)}' hat ungültigen Nettopreis.");
                    if (li.UnitPrice.TaxRatePercentage < 0)
                        throw new UserFriendlyException($"Position '{li.Description.IfEmptyOrWhiteSpace(li.Name)}' hat ungültigen Steuersatz.");
                    // The tax rate is accepted in the range 0 to 100 inclusive.
                    if (li.UnitPrice.TaxRatePercentage > 100)
                        throw new UserFriendlyException($"Position '{li.Description.IfEmptyOrWhiteSpace(li.Name)}' hat einen unrealistischen Steuersatz.");
                    if (li.UnitPrice.Currency.IsEmptyOrWhiteSpace())
                        throw new UserFriendlyException($"Position '{li.Description.IfEmptyOrWhiteSpace(li.Name)}' hat keine Währung.");
                }
            }

            // Only the PERIOD type needs both dates. They are parsed with the current culture, and
            // a range where from equals to is valid.
            if (req.ServicePeriodType == ServicePeriodType.PERIOD) {
                if (req.ServicePeriodFrom.IsEmptyOrWhiteSpace() || req.ServicePeriodTo.IsEmptyOrWhiteSpace())
                    throw new UserFriendlyException("Leistungszeitraum ist unvollständig.");

                if (!DateTime.TryParse(req.ServicePeriodFrom, out var dfrom))
                    throw new UserFriendlyException("Leistungszeitraum 'von' ist ungültig.");

                if (!DateTime.TryParse(req.ServicePeriodTo, out var dto))
                    throw new UserFriendlyException("Leistungszeitraum 'bis' ist ungültig.");

                if (dfrom > dto)
                    throw new UserFriendlyException("Leistungszeitraum: 'von' liegt nach 'bis'.");
            }
        }

        #endregion
        #region Invoices
        /// <summary>
        /// Runs the steps in this order: build items (with or without the inclusive allowance),
        /// filter, sort, then add contact person, address and payment terms. The result is one of
        /// three: no items gives (null, preview with IsInclusiveOnly); a dry run gives (null,
        /// preview of the items); otherwise validation, a local JSON log and the POST give
        /// (metadata, null). Address and payment terms are fetched even for a dry run, so a missing
        /// address still throws there.
        /// </summary>
        public async Task<(InvoiceMetaDto invoice, InvoicePreviewResult? preview)>
            CreateInvoiceForAppointmentsAsync(
                List<Appointment> appointments,
                ContactDto customer,
                Contact outlookContact,
                bool useAP,
                DateTime invoiceDate,
                DateTime periodFrom,
                DateTime periodTo,
                bool testlauf = false) {
            if (appointments == null || appointments.Count == 0)
                throw new UserFriendlyException("Es wurden keine Termine für die Rechnung übergeben.");

            // HIER wird der Auftrag BEFÜLLT
            var lineItems = new List<InvoiceLineItemCreateRequest>();

            // Prüfen ob Free-Time angewendet werden soll 
            var InklusivMinutesStr = outlookContact?.AdrField7?.Name;
            // The allowance comes from a free address field; only its digits are parsed, and a
            // missing, unparseable or non-positive value selects normal billing.
            var InklusivMinutesStrDigits = InklusivMinutesStr.IsNotEmptyOrWhiteSpace() ? InklusivMinutesStr.ExtractDigits() : null; // nur die Zif.
            int inklMinutes = 0;
            if ((InklusivMinutesStrDigits.IsNotEmptyOrWhiteSpace()) && int.TryParse(InklusivMinutesStrDigits, out inklMinutes) && inklMinutes > 0) {
                await BuildInvoiceWithInclusiveAsync(appointments, inklMinutes, lineItems);
            } else {
                await BuildInvoiceWithoutInclusiveAsync(appointments, lineItems);
            }

            // ZENTRALE BEREINIGUNG (für BEIDE Modi)
            lineItems = lineItems
                .Where(li => li != null
                    && li.Quantity > 0
                    && !string.IsNullOrWhiteSpace(li.Name))
                .ToList();
 
            lineItems = SortLineItems(lineItems);

            // customerReference aus Customer ableiten
            string customerReference = null;
            // With useAP set and a person on the Lexware contact, the reference becomes "z. Hd.
            // First Last"; otherwise it stays null.
            if (useAP && customer.Person != null) {
                customerReference =
                    "z. Hd. " + customer.Person.FirstName + " " + customer.Person.LastName;
            }
            // Adresse bestimmen
            var invoiceAddress = await ResolveInvoiceAddressAsync(customer, outlookContact);

            // PaymentCondition ermitteln
            var conditions = await GetPaymentConditionForContactAsync(customer.Id);

            // InvoiceCreateRequest bauen
            var request = new InvoiceCreateRequest(
                customer.Id,          // 1. Param
                invoiceDate,          // 2. Param
                lineItems,            // 3. Param
                invoiceAddress,       // 4. Param
                customerReference,    // 5. Param
               periodFrom,
               periodTo
            ) {
                PaymentTermLabel = conditions.PaymentTermLabelTemplate,  // named!
                PaymentTermDuration = conditions.PaymentTermDuration      // named!
            };

            // Erst jetzt prüfen!
            if (request.LineItems == null || request.LineItems.Count == 0) {
                // Happens when the allowance covers all time and no travel or expense items are
                // left, or when filtering removed everything.
                var noInvoiceResult = new InvoicePreviewResult {
                    CustomerId = outlookContact?.CustomerID,
                    IsInclusiveOnly = true
                };
                return (null, noInvoiceResult);
            }

            // TESTLAUF → Vorschau zurückgeben
            if (testlauf) {
                var previewResult = new InvoicePreviewResult {
                    CustomerId = outlookContact?.CustomerID,
                    IsInclusiveOnly = false
                };

                foreach (var li in request.LineItems) {
                    previewResult.Items.Add(new InvoicePreviewItem {
                        Name = li.Name,
                        Quantity = li.Quantity,
                        Description = li.Description
                    });
                }
                return (null, previewResult);
            }

            // ECHTE RECHNUNG
            ValidateInvoiceRequest(request);
            // Logging runs before the POST, so a request that Lexware rejects is still on disk.
            LogInvoiceRequest(request);

            var createResult =
                await _client.PostAsync<InvoiceCreateRequest, InvoiceMetaDto>("invoices", request);

            return (createResult, null);
        }
        /// <summary>
        /// Makes one line per activity name. Quantity is the summed DauerEffektiv in hours, e.g. 90
        /// + 45 minutes gives 2.25. After the activity lines it appends travel-cost and expense
        /// items for the same appointments. It adds to the caller's list instead of returning a new
        /// one.
        /// </summary>
        private async Task BuildInvoiceWithoutInclusiveAsync(
            List<Appointment> appointments,
            List<InvoiceLineItemCreateRequest> lineItems) {
            var groups = appointments
                .GroupBy(a => a.Activity.Name)
                .ToList();

            foreach (var group in groups) {
                var firstAppt = group.First();
                var activity = firstAppt.Activity;
                var totalMinutes = group.Sum(a => a.DauerEffektiv);
                var quantity = totalMinutes / 60m;

                // Wenn Label "Elledex:UseQuantity1" gesetzt ist → Menge = 1, ansonsten Stunden
                if (quantity > 0 && ( activity.Description != null && activity.Description.Contains("Elledex:UseQuantity1", StringComparison.OrdinalIgnoreCase)))
                    quantity = 1;

                // Artikel besorgen (egal ob minuten/stunden)
                var article = await FindOrCreateArticleAsync(activity);

                // Appointments tagged IgnoreSubject in their own description do not add to the
                // text. The remaining subjects are de-duplicated and joined as a "- " list.
                var subjects = group
                    .Where(a => a.Description == null || !a.Description.Contains("Elledex:IgnoreSubject", StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.Subject, true).Distinct().Where(s => s.IsNotEmptyOrWhiteSpace()).ToList();

                var description = fillDescriptionsInLexware && subjects.Any() ? "- " + subjects.Join("\n- ") : null;

                lineItems.Add(new InvoiceLineItemCreateRequest {
                    Id = article.Id,
                    Type = MapArticleType(article),
                    Name = article.Title,
                    UnitName = article.UnitName,
                    Quantity = quantity,
                    UnitPrice = new InvoiceUnitPrice(article),
                    Description = description
                });
            }
            // Fahrtkosten anhängen
            var travelLineItems = await CreateTravelCostLineItemsAsync(appointments);
            lineItems.AddRange(travelLineItems);

            // Spesen anhängen
            var expensesLineItem =  CreateExpensesLineItem(appointments);
            if (expensesLineItem != null)
                lineItems.Add(expensesLineItem);
        }

        /// <summary>
        /// Appointments whose activity carries the IgnoreInklusive tag are billed normally first.
        /// The rest are pooled: their total minutes minus the allowance are billed as a single
        /// article. Example: 300 minutes with 240 included gives 60 remaining and a quantity of 1.0
        /// h. At 240 minutes or less no time item is made, but travel and expenses are still added.
        /// </summary>
        private async Task BuildInvoiceWithInclusiveAsync(
            List<Appointment> appointments,
            int inklMinutes,
            List<InvoiceLineItemCreateRequest> lineItems) {

            // 1) Termine mit "IgnoreInklusive" vorher aus der Berechnung herausnehmen
            var ignoreInclusive = appointments
                .Where(a => a.Activity?.Description?.Contains("Elledex:IgnoreInklusive", StringComparison.OrdinalIgnoreCase) == true)
                .ToList();
            if (ignoreInclusive.Any()) {
                // direkte Positionen aufbauen und anhängen
                await BuildInvoiceWithoutInclusiveAsync(ignoreInclusive, lineItems);
            }
            // Each of the two subsets gets its own travel and expense items, so both kinds can
            // appear twice on one invoice.
            var inclusiveAppointments = appointments.Except(ignoreInclusive).ToList();
            if (!inclusiveAppointments.Any())
                return;
            // 2) Rest: Inklusivminuten abziehen
            var totalMinutes = inclusiveAppointments.Sum(a => a.DauerEffektiv);
            var remainingMinutes = totalMinutes  - inklMinutes;

            // Restzeit außerhalb des Kontingents → Position
            if (remainingMinutes > 0) {
                var subjects = inclusiveAppointments
                .Where(a => a.Description == null || !a.Description.Contains("Elledex:IgnoreSubject", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Subject, true).Distinct().Where(s => s.IsNotEmptyOrWhiteSpace()).ToList();

                // This description is built whether or not fillDescriptionsInLexware is set.
                var description = subjects.Any() ? "- " + subjects.Join("\n- ") : null;

                var quantity = remainingMinutes / 60m;
                // All over-allowance time goes to one fixed article, created with price 0 if it
                // does not exist yet.
                var art = await FindOrCreateArticleAsync("Leistungen außerhalb Inklusivkontingent", "h");
                lineItems.Add(new InvoiceLineItemCreateRequest {
                    Id = art.Id,
                    Type = MapArticleType(art),
                    Name = art.Title,
                    UnitName = art.UnitName,
                    Quantity = quantity,
                    UnitPrice = new InvoiceUnitPrice(art),
                    Description = description
                });

                // Leerzeile nach der Position
                lineItems.Add(new InvoiceLineItemCreateRequest {
                    Type = LineItemType.text,
                    Name = " ",
                    Description = description
                });
            }

            // Fahrtkosten anhängen
            var travelLineItems = await CreateTravelCostLineItemsAsync(inclusiveAppointments);
            lineItems.AddRange(travelLineItems);

            // Spesen anhängen
            var expensesLineItem = CreateExpensesLineItem(inclusiveAppointments);
            if (expensesLineItem != null)
                lineItems.Add(expensesLineItem);
        }
        /// <summary>
        /// Ranks items by name and relies on OrderBy being stable, so items with the same rank keep
        /// their build order. Any name containing "Inklusiv" and blank names rank 0, "Leistungen
        /// für Activity…" ranks 1, time and km travel rank 2 and 3, "Spesen" ranks 4, and all
        /// others rank 99, which puts normal activity articles after expenses.
        /// </summary>
        private List<InvoiceLineItemCreateRequest> SortLineItems(List<InvoiceLineItemCreateRequest> items) {
            return items.OrderBy(li => {
                var name = li.Name ?? "";

                // 1. Inklusiv-Zeile ganz oben
                if (name.Contains("Inklusiv", StringComparison.OrdinalIgnoreCase))
                    return 0;

                // 2. Leerzeilen / Leerzeichen
                if (name.IsEmptyOrWhiteSpace())
                    return 0;

                // 3. normale Activity-Positionen
                if (name.StartsWith("Leistungen für Activity", StringComparison.OrdinalIgnoreCase))
                    return 1;

                // 4. Fahrtkosten Zeit
                if (name.Equals("Fahrtkostenh", StringComparison.OrdinalIgnoreCase))
                    return 2;

                // 5. Fahrtkosten KM
                if (name.Equals("FahrtkostenKM", StringComparison.OrdinalIgnoreCase))
                    return 3;

                // 6. Spesen ganz unten
                if (name.Equals("Spesen", StringComparison.OrdinalIgnoreCase))
                    return 4;

                return 99;
            }).ToList();

        }

        /// <summary>
        /// On a cache miss, reads the article list page by page and then fetches each article by
        /// id. For N articles this costs N extra requests, which is why the result is kept for an
        /// hour.
        /// </summary>
        private async Task<List<ArticleDto>> LoadAllArticlesAsync() {
            // Cache prüfen
            if (_articleCache != null &&
                (DateTime.UtcNow - _articleCacheTimestamp) < _cacheLifetime) {
                return _articleCache;
            }
            
            var allItems = await LoadAllItemsAsync<ArticleListResponse, ArticleDto>("articles");

             // Lade alle Artikel und rufe für jeden GET articles/{id} auf, um vollständige Daten zu bekommen
             var fullArticles = new List<ArticleDto>();
             foreach (var meta in allItems) {
                 var full = await _client.GetAsync<ArticleDto>($"articles/{meta.Id}");
                 fullArticles.Add(full);
             }
             _articleCache = fullArticles;
             _articleCacheTimestamp = DateTime.UtcNow;

             return fullArticles;
        }

        /// <summary>
        /// Contacts are taken as returned by the list endpoint, with no per-item reload.
        /// </summary>
        private async Task<List<ContactDto>> LoadAllContactsAsync() {
            // Cache prüfen
            if (_contactCache != null &&
                (DateTime.UtcNow - _contactCacheTimestamp) < _cacheLifetime) {
                return _contactCache;
            }

            var contacts = await LoadAllItemsAsync<ContactListResponse, ContactDto>("contacts");

            _contactCache = contacts;
            _contactCacheTimestamp = DateTime.UtcNow;

            return contacts;
        }

        /// <summary>
        /// Makes three GETs in a chain: contact, its organization, then the conditions under the
        /// organization's default id. It returns the first entry flagged as organization default,
        /// or null if none is flagged, in which case the caller fails when reading its fields.
        /// </summary>
        public async Task<PaymentConditionDto> GetPaymentConditionForContactAsync(string contactId) {
            // 1: Kontakt laden
            var contact = await GetItemAsync<ContactDto>($"contacts/{contactId}");

            // 2: Organisation laden
            var organization = await GetItemAsync<OrganizationDto>($"organizations/{contact.OrganizationId}");

            // 3: Zahlungsbedingungen laden
            var allConditions = await GetItemAsync<PaymentConditionDto[]>(
                $"payment-conditions/{organization.DefaultPaymentConditionId}"
            );
            // 4: Standard-Zahlungsbedingung finden
            var defaultCondition = allConditions.FirstOrDefault(c => c.OrganizationDefault);

            return defaultCondition;
        }
        /// <summary>
        /// Turns a null response into an exception naming the URL, so the chain of calls above
        /// fails at the step that returned nothing.
        /// </summary>
        private async Task<TItem> GetItemAsync<TItem>(string url) {
            var obj = await _client.GetAsync<TItem>(url);
            if (obj == null)
                throw new InvalidOperationException($"Lexware returned null for GET {url}");
            return obj;
        }
        /// <summary>
        /// Fetches pages starting at 0 with MAX_PAGE items each. It stops at a null response or an
        /// empty page; 1200 items take four requests (500, 500, 200, then an empty page). Items are
        /// read through reflection from a "Content" property; if that value is not a
        /// List&lt;TItem&gt;, it counts as empty and ends the loop.
        /// </summary>
        private async Task<List<TItem>> LoadAllItemsAsync<TResponse, TItem>(string baseUrl)
            where TResponse : class {
            int page = 0;
            var all = new List<TItem>();

            while (true) {
                var response = await _client.GetAsync<TResponse>($"{baseUrl}?limit={MAX_PAGE}&page={page}");
                if (response == null)
                    break;

                // Versuche, das Property "Content" aus dem Response-Typ zu lesen
                var prop = typeof(TResponse).GetProperty("Content");
                if (prop == null)
                    throw new InvalidOperationException(
                        $"Response-Typ {typeof(TResponse).Name} hat keine 'Content'-Eigenschaft.");

                var content = prop.GetValue(response) as List<TItem>
                              ?? new List<TItem>();

                if (content.Count == 0)
                    break;

                all.AddRange(content);
                page++;
            }

            return all;
        }

        #endregion

        /// <summary>
        /// Builds the web-app address of the voucher from the invoice id alone; there is one
        /// overload for the full invoice and one for its metadata.
        /// </summary>
        public string GetInvoiceUrl(InvoiceDto invoice) =>
            $"https://app.lexware.de/voucher/{invoice.Id}";

        public string GetInvoiceUrl(InvoiceMetaDto invoice) =>
            $"https://app.lexware.de/voucher/{invoice.Id}";

        public async Task<byte[]> DownloadInvoicePdfAsync(string invoiceId) {
            return null;
        }

        /// <summary>
        /// Lowercases the trimmed name and maps German or English names of three countries to
        /// alpha-2 codes. Blank or unknown names become "DE", e.g. "France" also gives "DE".
        /// </summary>
        private string MapCountry(string countryName) {
            if (countryName.IsEmptyOrWhiteSpace())
                return "DE";

            countryName = countryName.Trim().ToLower();

            return countryName switch {
                "deutschland" => "DE",
                "germany" => "DE",
                "österreich" => "AT",
                "austria" => "AT",
                "schweiz" => "CH",
                "switzerland" => "CH",
                _ => "DE" // FALLBACK: Lexware bevorzugt immer Alpha-2-Codes
            };
        }

        /// <summary>
        /// Page size used by LoadAllItemsAsync for every list request.
        /// </summary>
        private const int MAX_PAGE = 500;

        /// <summary>
        /// Example: " AB-12_3 " becomes "ab123"; null becomes an empty string.
        /// </summary>
        private string Normalize(string s) => 
            (s ?? "").Trim().ToLower().Replace(" ", "").Replace("-", "").Replace("_", "");

        /// <summary>
        /// Only PRODUCT articles become material items; every other article type is billed as a
        /// service.
        /// </summary>
        public static LineItemType MapArticleType(ArticleDto article) =>
            article.Type == LexwareArticleType.PRODUCT
                ? LineItemType.material
                : LineItemType.service;


        /// <summary>
        /// Writes the indented request JSON to a per-user folder under LocalApplicationData, using
        /// a file name with millisecond precision. It then removes logs from earlier days, so only
        /// today's files remain.
        /// </summary>
        private void LogInvoiceRequest(object request){
            try{
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(request, opts);

                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Elledex",
                    "LexwareLogs"
                );

                Directory.CreateDirectory(folder);

                // Local time is used here, matching the DateTime.Today comparison in
                // CleanupOldLogs.
                string filename = $"invoice_{DateTime.Now:yyyyMMdd_HHmmss_fff}.json";
                File.WriteAllText(Path.Combine(folder, filename), json);

                // Alte Logs löschen
                CleanupOldLogs(folder);
            }
            catch {
                // Log-Fehler dürfen NIEMALS die Rechnungserstellung stören
            }
        }

        /// <summary>
        /// Deletes invoice logs whose creation date is before today's local date.
        /// </summary>
        private void CleanupOldLogs(string folder){
            try{
                DateTime today = DateTime.Today;

                var oldFiles = Directory.GetFiles(folder, "invoice_*.json")
                    .Where(f => File.GetCreationTime(f).Date < today)
                    .ToList();

                foreach (var file in oldFiles){
                    File.Delete(file);
                }
            }
            catch {
                // wir unterdrücken ALLE Fehler, weil Logoperationen niemals kritisch sein dürfen
            }
        }

        /// <summary>
        /// Splits the summed travel cost of external appointments between km and time in proportion
        /// to total km versus total minutes. Example: costs 30 + 20 = 50, km 40 + 60 = 100 and
        /// minutes 30 + 30 = 60 give kmCost = round(50 × 100/160, 2) = 31.25 and timeCost = 18.75.
        /// Without km or minutes data it returns an empty list.
        /// </summary>
        private async Task<List<InvoiceLineItemCreateRequest>> CreateTravelCostLineItemsAsync(List<Appointment> appointments) {
            var result = new List<InvoiceLineItemCreateRequest>();

            // nur externe Termine mit Fahrtkosten berücksichtigen
            var relevant = appointments
                .Where(a => !a.IsInternal && a.Fahrtkosten > 0)
                .ToList();

            if (!relevant.Any())
                return result;

            // Gesamtbetrag (GrossAmount!)
            decimal totalCost = relevant.Sum(a => (decimal)a.Fahrtkosten);
            totalCost = Math.Round(totalCost, 2);

            // Verteilungsbasis: Gesamt-km & Gesamt-Minuten
            decimal totalKm = relevant
                .Where(a => a.BillingInfoTravelDistance > 0)
                .Sum(a => (decimal)a.BillingInfoTravelDistance);

            decimal totalMinutes = relevant
                .Where(a => a.BillingInfoTravelTime > TimeSpan.Zero)
                .Sum(a => (decimal)a.BillingInfoTravelTime.TotalMinutes);

            if (totalKm <= 0 && totalMinutes <= 0)
                return result;

            // Anteile berechnen
            decimal kmCost = 0;
            decimal timeCost = 0;

            if (totalKm > 0 && totalMinutes > 0) {
                decimal totalBase = totalKm + totalMinutes;
                kmCost = Math.Round(totalCost * (totalKm / totalBase), 2);
                // Time gets the remainder instead of its own rounded share, so the two parts
                // always add up to totalCost.
                timeCost = totalCost - kmCost;
            }
            else if (totalKm > 0) {
                kmCost = totalCost;
            }
            else if (totalMinutes > 0) {
                timeCost = totalCost;
            }

            string description;
            // Fahrtkosten KM
            if (totalKm > 0) {
                var aggKm = relevant.Where(a => a.BillingInfoTravelDistance > 0).ToList();
                 description = BuildTravelCostKmDescription(aggKm);

                // Unsere Fahrt besteht immer aus Hin- UND Rückfahrt
                totalKm = totalKm *2;

                var kmArticle = await FindOrCreateArticleAsync("FahrtkostenKM", "km");

                // The recorded cost share is for one way, so its rate per km is kmCost / (totalKm / 2).
                result.Add(new InvoiceLineItemCreateRequest(kmArticle) {
                    Type = MapArticleType(kmArticle),
                    Quantity = totalKm,
                    UnitPrice = new InvoiceUnitPrice { GrossAmount = kmCost * 2 / totalKm, TaxRatePercentage = kmArticle.Price.TaxRate },
                    Description = description
                });
            }

            // Fahrtkosten Zeit
            if (totalMinutes > 0) {

                var aggTime = relevant.Where(a => a.BillingInfoTravelTime > TimeSpan.Zero).ToList();
                description = BuildTravelCostTimeDescription(aggTime);

                var timeArticle = await FindOrCreateArticleAsync("Fahrtkostenh", "h");

                // In the example, 60 minutes gives 1 hour, doubled to 2, at 18.75 × 2 / 2 = 18.75
                // per hour, which is 37.50 in total.
                decimal _hours = totalMinutes / 60;
                // Unsere Fahrt besteht immer aus Hin- UND Rückfahrt
                _hours = _hours * 2;

                // As for km: the rate per hour of the one-way cost share.
                result.Add(new InvoiceLineItemCreateRequest(timeArticle) {
                    Type = MapArticleType(timeArticle),
                    Quantity = _hours,
                    UnitPrice = new InvoiceUnitPrice { GrossAmount = timeCost * 2 / _hours, TaxRatePercentage = timeArticle.Price.TaxRate },
                    Description = description
                });
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string when descriptions are off. Otherwise it writes one line per
        /// appointment, e.g. "25 km je Strecke (gesamt 50 km)", drops duplicate lines and joins
        /// them with "; ".
        /// </summary>
        private string BuildTravelCostKmDescription(List<Appointment> appointments) {
            if (!fillDescriptionsInLexware)
                return string.Empty;

            var lines = new List<string>();
            foreach (var appt in appointments) {
                var km = appt.BillingInfoTravelDistance;
                if (km <= 0) continue;

                int double_km = km * 2;
                lines.Add($"An- und Abfahrt: {km} km je Strecke (gesamt {double_km} km)");
            }
            if (!lines.Any()) return "An- und Abfahrt (km)";
            return string.Join("; ", lines.Distinct().ToArray());
        }
        private string BuildTravelCostTimeDescription(List<Appointment> appointments) {
            // Under an hour it shows rounded minutes (45 gives "45 Minuten"); above that, whole
            // hours plus the minute component, e.g. 90 gives "1 Stunden 30 Minuten" and 120 gives
            // "2 Stunden".
            string FormatTs(TimeSpan ts) {
                if (ts.TotalMinutes < 60)
                    return $"{ts.TotalMinutes:0} Minuten";

                var hours = (int)ts.TotalHours;
                var minutes = ts.Minutes;

                if(minutes != 0)
                    return $"{hours} Stunden {minutes} Minuten";
                return $"{hours} Stunden";
            }
            if (!fillDescriptionsInLexware)
                return string.Empty;

            var lines = new List<string>();

            foreach (var appt in appointments) {
                var ts = appt.BillingInfoTravelTime;
                if (ts <= TimeSpan.Zero)
                    continue;

                // Ticks are doubled so the round-trip total keeps the exact duration of one leg.
                var doubleTs = TimeSpan.FromTicks(ts.Ticks * 2);
                lines.Add($"An- und Abfahrt: {FormatTs(ts)} je Strecke (gesamt {FormatTs(doubleTs)})");
            }
            if (!lines.Any()) return "An- und Abfahrt (Zeit)";
            return string.Join("; ", lines.Distinct().ToArray()
            );
        }

        /// <summary>
        /// Adds all appointment expenses into one item with quantity 1, a gross amount rounded to 2
        /// places and a fixed 19% tax rate. It returns null when the sum is zero or negative. The
        /// description lists each distinct expense text under "Spesen:".
        /// </summary>
        private InvoiceLineItemCreateRequest CreateExpensesLineItem(List<Appointment> appointments){
            decimal totalSpesen = appointments.Sum(a => a.Expenses);

            if (totalSpesen <= 0)
                return null;

            var spesenTexte = appointments
                .Where(a => a.Expenses > 0 && a.ExpensesText.IsNotEmptyOrWhiteSpace())
                .Select(a => a.ExpensesText, true)
                .Distinct()
                .ToList();

            string spesenDescription =
                "Spesen:\n" + spesenTexte.Join("\n");

            return new InvoiceLineItemCreateRequest {
                Id = null,                       // Ersatztext – kein Artikel!
                Type = LineItemType.service,
                Name = "Spesen",
                UnitName = "",
                Quantity = 1,
                UnitPrice = new InvoiceUnitPrice {
                    GrossAmount = Math.Round(totalSpesen, 2),
                    TaxRatePercentage = 19
                },
                Description = spesenDescription
            };
        }

        /// <summary>
        /// Result of a dry run or of an invoice that came out empty; with IsInclusiveOnly set,
        /// Items stays empty.
        /// </summary>
        public class InvoicePreviewResult {
            public string CustomerId { get; set; }
            public List<InvoicePreviewItem> Items { get; set; } = new List<InvoicePreviewItem>();
            public bool IsInclusiveOnly { get; set; }
        }

        public class InvoicePreviewItem {
            public string Name { get; set; }
            public string Description { get; set; }
            public decimal Quantity { get; set; }
        }
        /// <summary>
        /// With IsInclusiveOnly set, prints only the notice that no invoice is made. Otherwise it
        /// prints "quantity × name" and then the description for each item.
        /// </summary>
        public static class InvoicePreviewFormatter {
            public static string ToText(InvoicePreviewResult preview) {
                var sb = new StringBuilder();

                sb.AppendLine($"Kunde: {preview.CustomerId}");
                sb.AppendLine();

                if (preview.IsInclusiveOnly) {
                    sb.AppendLine("Alle Leistungen liegen im Inklusivvolumen.");
                    sb.AppendLine("Es wird keine Rechnung erzeugt.");
                    return sb.ToString();
                }

                foreach (var pos in preview.Items) {
                    sb.AppendLine($"{pos.Quantity} × {pos.Name}");
                    sb.AppendLine( pos.Description);
                }

                return sb.ToString();
            }
        }
    }
}
