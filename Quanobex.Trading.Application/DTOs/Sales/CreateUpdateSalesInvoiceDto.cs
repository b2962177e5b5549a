using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// Only one of CustomerId, CustomerPersonId or TemporaryCustomerName is normally needed to name the
/// buyer; all three are nullable.
/// </summary>
public class CreateUpdateSalesInvoiceDto
{
    public int? CustomerId { get; set; }
    public int? CustomerPersonId { get; set; }
    public string? TemporaryCustomerName { get; set; }
    /// <summary>
    /// A new invoice starts as a draft unless the caller sets another status.
    /// </summary>
    public SalesInvoiceStatus Status { get; set; } = SalesInvoiceStatus.Draft;
    
    public string? DefaultScaleId { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Null and zero are different values here: null means no discount was sent.
    /// </summary>
    public decimal? Discount { get; set; }
    public decimal? WorkerFee { get; set; }
    public bool IsSingleSale { get; set; }
    /// <summary>
    /// Collection of payments related to this invoice.
    /// If empty, the invoice is considered to have no payments.
    /// </summary>
    public List<SalesInvoicePaymentDto> Payments { get; set; } = new();
    
    /// <summary>
    /// An empty list is valid and means an invoice with no lines.
    /// </summary>
    public List<CreateUpdateSalesInvoiceItemDto> Items { get; set; } = new();

    /// <summary>
    /// IDs of cargo items that were removed from the main invoice items and 
    /// should be moved to the deductions invoice during finalization.
    /// </summary>
    public List<int> MovedToDeductionsCargoItemIds { get; set; } = new();

    /// <summary>
    /// IDs of cargo items that should be assigned to this invoice during finalization.
    /// </summary>
    public List<AssignedCargoItemDto> AssignedCargoItems { get; set; } = new();
}
