/*
 * Paged filter for customer pricing rows: customer and product criteria, several date ranges,
 * document and shipper fields, quantity and weight ranges, and logic switches. Each range is a
 * nullable From/To pair, so either end can be left unset.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Sales;

public class CustomerPricingFilterDto : BaseFilterDto
{
    // --- General ---
    public int? CustomerId { get; set; }
    /// <summary>
    /// Search term applied across customer personal code and two mobile numbers.
    /// </summary>
    public string? CustomerTerm { get; set; }
    public int? ProductId { get; set; }


    // Auto-Set (Disabled) Fields
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public DateTime? CargoDateFrom { get; set; }
    public DateTime? CargoDateTo { get; set; }
    public DateTime? ReceptionDateFrom { get; set; }
    public DateTime? ReceptionDateTo { get; set; }
    public string? DocumentCode { get; set; }
    public int? ShipperId { get; set; }
    public string? Title { get; set; }

    /// <summary>
    /// SaleInvoice | Deductions | InventoryProfile
    /// </summary>
    public string? DocumentType { get; set; }
    

    // --- Quantity/Weight ---
    public decimal? QuantityFrom { get; set; }
    public decimal? QuantityTo { get; set; }
    
    public decimal? WeightFrom { get; set; }
    public decimal? WeightTo { get; set; }


    // --- Logic ---
    public bool IgnoreLocationFilter { get; set; }
    public bool? HasPrice { get; set; }

    /// <summary>
    /// Takes a print session code, the same kind of value that the pricing print result returns.
    /// </summary>
    public string? PrintSessionCode { get; set; }

}
