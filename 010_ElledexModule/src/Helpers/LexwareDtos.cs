/*
 * Maps the JSON bodies for contacts, organization and payment conditions, articles and invoices to
 * plain classes. Reply types mirror the fields read back, while the create requests carry only
 * what is sent. Properties marked [JsonIgnore] derive convenience values, such as a contact's
 * first email or its customer number, without being serialized. ContactCreateRequest turns its
 * single AddressDto into the nested billing address list. ArticlePrice derives the gross price
 * from the net price and tax rate through LexwareApiClient.RoundPrice.
 */
using System.Text.Json.Serialization;

namespace Elledex.Module.Helpers {
    // Transfer objects of the Lexware Office REST API (JSON, camelCase names). Only the fields
    // Elledex reads or writes are mapped; unknown fields of the replies are ignored.

    // ----- Kontakte -----

    public class ContactDto {
        public string Id { get; set; }
        public int Version { get; set; }
        public string OrganizationId { get; set; }
        public ContactRoles Roles { get; set; }
        public ContactCompany Company { get; set; }
        public ContactPersonDto Person { get; set; }
        public ContactAddresses Addresses { get; set; }
        /// <summary>
        /// The Email helper reads this object's All sequence. A contact with no lists, or with only
        /// blank entries, therefore yields a null Email.
        /// </summary>
        public ContactEmailAddresses EmailAddresses { get; set; }
        public string Note { get; set; }

        /// <summary>Kundennummer (roles.customer.number); null ohne Kundenrolle.</summary>
        [JsonIgnore]
        public int? CustomerNumber => Roles?.Customer?.Number;

        /// <summary>Lieferantennummer (roles.vendor.number); null ohne Lieferantenrolle.</summary>
        [JsonIgnore]
        public int? Number => Roles?.Vendor?.Number;

        /// <summary>Erste E-Mail-Adresse: geschäftlich, sonst Büro, privat, weitere.</summary>
        [JsonIgnore]
        public string Email => EmailAddresses?.All.FirstOrDefault();

        /// <summary>Erste Rechnungsadresse.</summary>
        [JsonIgnore]
        public ContactAddressDto BillingAddress => Addresses?.Billing?.FirstOrDefault();
    }

    public class ContactRoles {
        public ContactCustomerRole Customer { get; set; }
        /// <summary>
        /// Vendor reuses the customer role type. ContactDto.Number reads this vendor number, while
        /// CustomerNumber reads the Customer one.
        /// </summary>
        public ContactCustomerRole Vendor { get; set; }
    }

    /// <summary>Kunden- bzw. Lieferantenrolle; Number 0 lässt Lexware die Nummer vergeben.</summary>
    public class ContactCustomerRole {
        /// <summary>
        /// For int? the default is null, so only a null number is left out when writing. Number =
        /// null omits the field entirely, while Number = 0 writes "number": 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int? Number { get; set; }
    }

    public class ContactCompany {
        public string Name { get; set; }
    }

    public class ContactPersonDto {
        public string Salutation { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class ContactAddresses {
        public List<ContactAddressDto> Billing { get; set; }
        public List<ContactAddressDto> Shipping { get; set; }
    }

    public class ContactAddressDto {
        public string Supplement { get; set; }
        public string Street { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string CountryCode { get; set; }
    }

    public class ContactEmailAddresses {
        public List<string> Business { get; set; }
        public List<string> Office { get; set; }
        public List<string> Private { get; set; }
        public List<string> Other { get; set; }

        /// <summary>
        /// Concatenates Business, Office, Private and Other in that order, skipping null lists and
        /// null or whitespace entries. For example, Business null and Office ["", "a@b"] yield just
        /// "a@b". Because it is ignored, it is never written back.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> All =>
            new[] { Business, Office, Private, Other }.Where(x => x != null).SelectMany(x => x).Where(x => !string.IsNullOrWhiteSpace(x));
    }

    public class ContactCreateRequest {
        public int Version { get; set; }
        public ContactRoles Roles { get; set; }
        public ContactCompany Company { get; set; }
        public ContactPersonDto Person { get; set; }
        public string Note { get; set; }

        /// <summary>Wird als Rechnungsadresse (addresses.billing) gesendet.</summary>
        [JsonIgnore]
        public AddressDto Address { get; set; }

        /// <summary>
        /// Built fresh on every read, this getter-only property is what gets serialized in place of
        /// the ignored Address. Only Street, Zip, City and CountryCode are copied; Name, Supplement
        /// and ContactId are dropped. A null Address gives null.
        /// </summary>
        public ContactAddresses Addresses => Address == null
            ? null
            : new ContactAddresses {
                Billing = [new ContactAddressDto { Street = Address.Street, Zip = Address.Zip, City = Address.City, CountryCode = Address.CountryCode }]
            };
    }

    public class ContactListResponse {
        public List<ContactDto> Content { get; set; }
        public int TotalPages { get; set; }
        public int TotalElements { get; set; }
        public bool Last { get; set; }
    }

    /// <summary>Adresse einer Rechnung (mit ContactId: die des Kontakts, sonst frei).</summary>
    public class AddressDto {
        public string ContactId { get; set; }
        public string Name { get; set; }
        public string Supplement { get; set; }
        public string Street { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string CountryCode { get; set; }
    }

    // ----- Organisation und Zahlungsbedingungen -----

    public class OrganizationDto {
        public string Id { get; set; }
        public string DefaultPaymentConditionId { get; set; }
    }

    public class PaymentConditionDto {
        public string Id { get; set; }
        public bool OrganizationDefault { get; set; }
        public string PaymentTermLabelTemplate { get; set; }
        public int PaymentTermDuration { get; set; }
        public PaymentDiscountConditionsDto PaymentDiscountConditions { get; set; }
    }

    public class PaymentDiscountConditionsDto {
        public decimal DiscountPercentage { get; set; }
        public int DiscountRange { get; set; }
    }

    // ----- Artikel -----

    public enum LexwareArticleType {
        /// <summary>
        /// The members have no explicit values, so PRODUCT is 0 and SERVICE is 1. Reordering the
        /// members changes these integers.
        /// </summary>
        PRODUCT,
        SERVICE
    }

    public class ArticlePrice {
        public ArticlePrice() { } // needed for Json Serialization

        /// <summary>Nettopreis als führender Preis; der Bruttopreis folgt aus dem Steuersatz.</summary>
        public ArticlePrice(decimal netPrice, int taxRate) {
            // The net price is rounded, but the gross price is computed from the unrounded
            // netPrice. taxRate / 100m is a decimal division, so 19 becomes 0.19 rather than 0.
            // For example, netPrice 100 with taxRate 19 gives 100 × 1.19 = 119 before RoundPrice.
            NetPrice = LexwareApiClient.RoundPrice(netPrice);
            TaxRate = taxRate;
            GrossPrice = LexwareApiClient.RoundPrice(netPrice * (1m + taxRate / 100m));
            // This constructor always marks the net price as leading. The parameterless
            // constructor leaves LeadingPrice null until JSON fills it.
            LeadingPrice = "NET";
        }

        public decimal NetPrice { get; set; }
        public decimal GrossPrice { get; set; }
        public string LeadingPrice { get; set; }
        /// <summary>
        /// TaxRate is decimal while the constructor takes an int, so values read from JSON may have
        /// fractions the constructor never produces.
        /// </summary>
        public decimal TaxRate { get; set; }
    }

    public class ArticleDto {
        public string Id { get; set; }
        public int Version { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public LexwareArticleType Type { get; set; }
        public string ArticleNumber { get; set; }
        public string UnitName { get; set; }
        public ArticlePrice Price { get; set; }
    }

    public class ArticleCreateRequest {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public LexwareArticleType Type { get; set; }
        public string ArticleNumber { get; set; }
        public string UnitName { get; set; }
        public ArticlePrice Price { get; set; }
    }

    public class ArticleMetaDto {
        /// <summary>
        /// Holds only the identifier, resource URI and version, with none of the article's content
        /// fields.
        /// </summary>
        public string Id { get; set; }
        public string ResourceUri { get; set; }
        public int Version { get; set; }
    }

    public class ArticleListResponse {
        public List<ArticleDto> Content { get; set; }
        public int TotalPages { get; set; }
        public int TotalElements { get; set; }
        public bool Last { get; set; }
    }

    // ----- Rechnungen -----

    public enum LineItemType {
        custom,
        material,
        service,
        text
    }

    /// <summary>Lieferbedingung einer Rechnung (shippingConditions.shippingType).</summary>
    public enum ShippingType {
        none,
        service,
        serviceperiod,
        delivery,
        deliveryperiod
    }

    /// <summary>Steuerart einer Rechnung (taxConditions.taxType).</summary>
    public enum LexwareTaxType {
        net,
        gross,
        vatfree
    }

    /// <summary>Ob eine Rechnung einen Leistungszeitpunkt oder einen Leistungszeitraum angibt.</summary>
    public enum ServicePeriodType {
        DATE,
        PERIOD
    }

    public class InvoiceDto {
        public string Id { get; set; }
        public int Version { get; set; }
        public string VoucherNumber { get; set; }
        /// <summary>
        /// Kept as the raw JSON string; no date parsing happens in this class.
        /// </summary>
        public string VoucherDate { get; set; }
        public string VoucherStatus { get; set; }
        public string Title { get; set; }
        public AddressDto Address { get; set; }
        public TotalPriceDto TotalPrice { get; set; }
    }
}
