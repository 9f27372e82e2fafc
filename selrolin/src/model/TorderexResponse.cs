/*
 * Maps the Torderex order JSON into nested classes: a root with its orders, and each order with
 * the buyer document, payment data, key/value extras, items and gifts. Every list property starts
 * as an empty list, so an order whose JSON omits items, gifts or extras gives zero iterations
 * instead of a null. People and PaymentInformation have no default and stay null when absent.
 */
namespace selrolin.model
{
    // JSON dos pedidos da Torderex, como o InserePedido le
    public class RootResponse
    {
        public List<OrderResponse> Orders { get; set; } = new();
    }

    public class OrderResponse
    {
        public string CreatorSystemOrderCode { get; set; }
        public string VendorCode { get; set; }
        /// <summary>
        /// The buyer document is read as People.Document.Document, and either object level can be
        /// null when the JSON lacks it.
        /// </summary>
        public PeopleResponse People { get; set; }
        public PaymentInformationResponse PaymentInformation { get; set; }
        public List<AdditionalInformationResponse> AdditionalOrderInformation { get; set; } = new();
        public List<ItemResponse> Items { get; set; } = new();
        public List<GiftResponse> Gifts { get; set; } = new();
    }

    public class PeopleResponse
    {
        public DocumentResponse Document { get; set; }
    }

    public class DocumentResponse
    {
        public string Document { get; set; }
    }

    public class PaymentInformationResponse
    {
        public string PaymentPlanCode { get; set; }
        public string PaymentMode { get; set; }
    }

    public class AdditionalInformationResponse
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ItemResponse
    {
        public string DistributorItemNumber { get; set; }
        public string Ean { get; set; }
        /// <summary>
        /// Quantities and prices are decimal, so a value like 2.5 arrives unrounded; the long
        /// quantities of the billing classes would not hold it.
        /// </summary>
        public decimal RequestedQuantity { get; set; }
        public decimal PromotionQuantity { get; set; }
        public decimal UnitOriginalPrice { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal UnitPromoPrice { get; set; }
    }

    public class GiftResponse
    {
        public string ItemNumber { get; set; }
        public string Ean { get; set; }
        public decimal PromotionQuantity { get; set; }
    }
}
