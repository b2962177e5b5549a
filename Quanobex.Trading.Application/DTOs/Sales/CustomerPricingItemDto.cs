/*
 * Flat row read from the pricing query. It holds local and legacy ids for customer, product and
 * shipper side by side, plus dates, weights, prices, grading values and flags. Only Uid is
 * computed.
 */
namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// One priced line (an invoice item or a dispatch item); the properties are the columns of the pricing query.
/// </summary>
public class CustomerPricingItemDto
{
    public int Id { get; set; }
    /// <summary>
    /// CustomerId and ShipperId are nullable, while their legacy ids are plain ints that default to
    /// 0.
    /// </summary>
    public int? CustomerId { get; set; }
    public int ProductId { get; set; }
    public int? ShipperId { get; set; }
    /// <summary>
    /// Together with Id this forms Uid, so lines of different document types with the same Id still
    /// get distinct keys.
    /// </summary>
    public string DocumentType { get; set; } = string.Empty;
    public int DocumentId { get; set; }
    public string DocumentCode { get; set; } = string.Empty;
    public int CustomerLegacyId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int ProductLegacyId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int ShipperLegacyId { get; set; }
    public string ShipperName { get; set; } = string.Empty;
    public string? Title { get; set; }
    public decimal PurchasePrice { get; set; }
    public DateTime Date { get; set; }
    public DateTime ReceptionDate { get; set; }
    /// <summary>
    /// ReceptionDate is non-nullable; CargoDate is nullable.
    /// </summary>
    public DateTime? CargoDate { get; set; }
    public int ManifestId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    public decimal NetWeight { get; set; }
    public decimal GrossWeight { get; set; }
    public decimal LineTotal { get; set; }
    public decimal CurrentPrice { get; set; }
    public int CargoItemId { get; set; }
    public string? Comment { get; set; }
    public string? PriceTrackingLog { get; set; }
    /// <summary>
    /// Raw JSON text; this type does not parse it.
    /// </summary>
    public string? CategoryPricesJson { get; set; }
    public bool IsSettled { get; set; }
    public bool IsSingleSale { get; set; }
    /// <summary>
    /// The grading values are nullable, so a line without grading can leave them unset.
    /// </summary>
    public decimal? GradingScore { get; set; }
    public decimal? CalculatedScore { get; set; }
    public string? GradingParameters { get; set; }
    public DateTime? GradingDate { get; set; }
    public bool IsGradingInherited { get; set; }
    // Row key used by the print session ("Invoice_12", "Dispatch_7"); not a query column.
    public string Uid => $"{DocumentType}_{Id}";
}
