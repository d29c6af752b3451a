/*
 * Builds the JSON request bodies for creating an invoice through the Lexware API and models its
 * invoice list and metadata responses. InvoiceCreateRequest takes a contact, an invoice date and
 * line items, converts the dates to ISO strings that carry a UTC offset, and fills in shipping,
 * tax and total-price defaults. Each line item takes its name, type and unit from an ArticleDto;
 * for an appointment it also gets a quantity and a unit price. The quantity and both price amounts
 * pass through LexwareApiClient.RoundPrice whenever they are set. Enum properties are serialized
 * through custom JSON converters.
 */
using System.Text.Json.Serialization;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.JsonConverters;

namespace Elledex.Module.Helpers {
    // Request, sent to lexware api for creating invoice
    public class InvoiceCreateRequest {
        public string ContactId { get; set; }
        public string InvoiceDate { get; set; }
        public string VoucherDate { get; set; }
        public string CustomerReference { get; set; }
        public string Title { get; set; }
        public string IntroductionText { get; set; }

        public AddressDto Address { get; set; }
            
        public TaxConditionsDto TaxConditions { get; set; }

        public List<InvoiceLineItemCreateRequest> LineItems { get; set; }
        
        public ShippingConditionsDto ShippingConditions { get; set; }
        public TotalPriceDto TotalPrice { get; set; }
        public ServicePeriodType ServicePeriodType { get; set; }
        public string ServicePeriodFrom { get; set; }
        public string ServicePeriodTo { get; set; }
        public string PaymentTermLabel { get; set; }
        public int PaymentTermDuration { get; set; }
        public PaymentDiscountConditionsDto PaymentDiscountConditions { get; set; }
        
        public InvoiceCreateRequest (
            string contactId,
            DateTime invoiceDate,
            List<InvoiceLineItemCreateRequest> lineItems,
            AddressDto address = null,
            string customerReference = null,
            DateTime? servicePeriodFrom = null,
            DateTime? servicePeriodTo = null
        ) {
            // SpecifyKind relabels the value as local without shifting its clock time, so the K
            // specifier appends the machine's UTC offset. A midnight date is therefore sent as
            // midnight with that offset, to millisecond precision.
            string ToIso(DateTime dt) => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToString("yyyy-MM-dd'T'HH:mm:ss.fffK");
            ContactId = contactId;
            // Both bounds must be present and fall in a year after 2015. If either is null or an
            // unset DateTime (year 1), the invoice becomes a delivery on the invoice date; for
            // example, a start date with no end date gives delivery.
            bool hasServicePeriod = servicePeriodFrom is { Year: > 2015 } && servicePeriodTo is { Year: > 2015 };
            InvoiceDate = ToIso(invoiceDate);
            // The voucher date mirrors the invoice date.
            VoucherDate = ToIso(invoiceDate);
            CustomerReference = customerReference;
            Address = address;
            LineItems = lineItems;
            // With a service period the type is serviceperiod, otherwise delivery; either way
            // ShippingDate is always filled.
            ShippingConditions = new ShippingConditionsDto {
                ShippingType = hasServicePeriod ? ShippingType.serviceperiod : ShippingType.delivery, //  ShippingType.none not allowed, because shippingDate is always required by Lexware api
                ShippingDate = hasServicePeriod ? ToIso(servicePeriodFrom!.Value) : ToIso(invoiceDate),
                ShippingEndDate = hasServicePeriod ? ToIso(servicePeriodTo!.Value) : null
            };
            
            // Tax conditions default to the net tax type. The totals are sent as zero euros, since
            // this class computes no sums from the line items.
            TaxConditions = new TaxConditionsDto();
            TotalPrice = new TotalPriceDto { Currency = "EUR", TotalNet = 0m, TotalGross = 0m, TaxAmount = 0m };
        }
    }   
    public class InvoiceMetaDto { 
        public string Id { get; set; }
        public string ResourceUri { get; set; }
    }
    
    public class ShippingConditionsDto {
        public string ShippingDate { get; set; }
        public string ShippingEndDate { get; set; }

        /// <summary>
        /// Serialized through ShippingTypeJsonConverter instead of the default enum handling. The
        /// default of none is always overwritten by the InvoiceCreateRequest constructor.
        /// </summary>
        [JsonConverter(typeof(ShippingTypeJsonConverter))]
        public ShippingType ShippingType { get; set; } = ShippingType.none;
    }

    public class TaxConditionsDto {
        [JsonConverter(typeof(TaxTypeJsonConverter))]
        public LexwareTaxType TaxType { get; set; } = LexwareTaxType.net;
    }
    
    public class TotalPriceDto {
        public string Currency { get; set; } = "EUR";
        public decimal TotalNet { get; set; }
        public decimal TotalGross { get; set; }
        public decimal TaxAmount { get; set; }
    }

    // Unit price for invoice line item
    // NetAmount and GrossAmount: exactly one of the two must be provided, or both with exactly equal rounded values — otherwise Lexware rejects the request with 406
    public class InvoiceUnitPrice {
        public InvoiceUnitPrice () { } // needed for Json Serialization
        
        public string Currency { get; set; } = "EUR";
        
        /// <summary>
        /// Backing field that holds the net amount after rounding.
        /// </summary>
        private decimal _netAmount;

        public decimal NetAmount {
            get => _netAmount;
            set => _netAmount = LexwareApiClient.RoundPrice(value);
        }

        public decimal TaxRatePercentage { get; set; }

        private decimal _grossAmount;

        public decimal GrossAmount {
            // A stored gross amount above zero wins; otherwise gross is derived from net and the
            // tax rate. For example, net 100 at 19 percent gives 100 × 1.19 = 119 before rounding.
            // A stored zero or negative value therefore also falls back to the derived figure.
            get => _grossAmount > 0m ? _grossAmount : LexwareApiClient.RoundPrice(_netAmount * (1m + TaxRatePercentage / 100m));
            set => _grossAmount = LexwareApiClient.RoundPrice(value);
        }
        
        /// <summary>
        /// Copies net, gross and tax rate from the article's price. The tax rate can be set after
        /// gross because any derivation happens later, in the getter. An article without a gross
        /// price gets one derived from net when the amount is read.
        /// </summary>
        public InvoiceUnitPrice (ArticleDto article) {
            NetAmount = article.Price.NetPrice;
            GrossAmount = article.Price.GrossPrice;
            TaxRatePercentage = article.Price.TaxRate;
        }
    }

    public class InvoiceLineItemCreateRequest {
        // ReSharper disable once EmptyConstructor // needed for Json Serialization
        public InvoiceLineItemCreateRequest() { 
           
        }
        
        public InvoiceLineItemCreateRequest (ArticleDto article) {
            Id = article.Id;
            Name = article.Title;
            Type = LexwareService.MapArticleType(article);
            UnitName = article.UnitName;
        }
        
        /// <summary>
        /// Quantity is the appointment's DauerEffektiv divided by 60, so 90 gives 1.5, and the
        /// Quantity setter then rounds it. The unit price comes from the article and the
        /// description from the appointment's billing text.
        /// </summary>
        public InvoiceLineItemCreateRequest (ArticleDto article, Appointment a) : this(article) {
            // Lexware enforces quantity precision 0–3 decimal places — expressed in hours
            Quantity = (decimal)a.DauerEffektiv / 60m;
            UnitPrice = new InvoiceUnitPrice(article);
            Description = a.BillingText;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        
        public LineItemType Type { get; set; }

        public string UnitName { get; set; }
        // Lexware enforces quantity precision 0–3 decimal places
        private decimal _quantity;

        /// <summary>
        /// Setting the quantity routes through RoundPrice, the same rounding used for the price
        /// amounts.
        /// </summary>
        public decimal Quantity {
            get => _quantity;
            set => _quantity = LexwareApiClient.RoundPrice(value);
        }

        public InvoiceUnitPrice UnitPrice { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One page of invoices: Items holds this page, Total the overall count, and Limit and Offset
    /// the paging window.
    /// </summary>
    public class InvoiceListResponse {
        public List<InvoiceDto> Items { get; set; }
        public int Total { get; set; }
        public int Limit { get; set; }
        public int Offset { get; set; }
    }    

}
