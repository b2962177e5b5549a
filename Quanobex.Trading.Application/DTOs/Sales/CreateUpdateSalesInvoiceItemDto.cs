namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// One invoice line; an Id of null marks a new line, and a CargoItemId of null leaves it with no
/// stock row.
/// </summary>
public class CreateUpdateSalesInvoiceItemDto
{
    public int? Id { get; set; }
    public int? CargoItemId { get; set; }
    public int ProductId { get; set; }
    
    public decimal? Quantity { get; set; }
    public decimal? Weight { get; set; }
    
    /// <summary>
    /// Tells whether Weight is already net, or gross with packaging still to be taken off.
    /// </summary>
    public bool IsNetWeight { get; set; }
    public decimal? NetWeight { get; set; } 
    
    public decimal? GrossWeight { get; set; } 
    
    public decimal? Price { get; set; }
    /// <summary>
    /// Sent by the client as Price times Quantity or Weight, so it can disagree with those fields
    /// if one of them changes.
    /// </summary>
    public decimal? LineTotal { get; set; } // Price * Qty or Weight
    
    public string? Comment { get; set; }

    /// <summary>
    /// Scale device identifier (from hardware scale reading).
    /// </summary>
    public string? ScaleId { get; set; }

    /// <summary>
    /// Scale ticket/transaction number from the weighing device.
    /// </summary>
    public string? ScaleNumber { get; set; }

    // --- Inventory Metadata ---
    /// <summary>DateTime when the scale recorded the weight.</summary>
    public DateTime? WeighingTime { get; set; }

    // --- Frontend metadata used during finalization for new shadow cargo items ---
    public string? ProductName { get; set; }
    /// <summary>
    /// These copies of the stock row let finalization create a new shadow cargo item without
    /// reading the row again.
    /// </summary>
    public string? ShipperName { get; set; }
    public int? ShipperLegacyId { get; set; }
    public string? Title { get; set; }
    public DateTime? CargoDate { get; set; }
    public DateTime? ReceptionDate { get; set; }
    public decimal? RemainQuantity { get; set; }
    public decimal? RemainWeight { get; set; }
    public decimal? PackagingWeight { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public string? CategoryPricesJson { get; set; }
    public decimal? DefaultPrice { get; set; }

    public string? TrackingLog { get; set; }
    public string? PriceTrackingLog { get; set; }
    /// <summary>
    /// Also taken from the stock row, so a settled item can be recognised while the invoice is
    /// edited.
    /// </summary>
    public bool IsSettled { get; set; }

    /// <summary>
    /// ID of the original invoice this item was removed from.
    /// </summary>
    public int? OriginalInvoiceId { get; set; }

    /// <summary>
    /// Code of the original invoice.
    /// </summary>
    public string? OriginalInvoiceCode { get; set; }
}
