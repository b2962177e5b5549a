namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// One row of stock still on hand at a location, with the rules the sales screen needs to price and
/// weigh it.
/// </summary>
public class AvailableCargoItemDto
{
    // --- Identification ---
    public int CargoItemId { get; set; }
    public int ProductId { get; set; }
    public int LocationId { get; set; }
    public int ManifestId { get; set; }

    // --- Display Info ---
    public string ManifestCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ShipperName { get; set; } = string.Empty;
    public int ProductLegacyId { get; set; }
    public int ShipperLegacyId { get; set; }
    /// <summary>
    /// Nullable, while ShipperLegacyId is not, so a row can carry a legacy shipper number with no
    /// linked shipper record.
    /// </summary>
    public int? ShipperId { get; set; }
    public string Title { get; set; } = string.Empty;

    // --- Dates ---
    public DateTime ReceptionDate { get; set; }
    public DateTime? CargoDate { get; set; }

    // --- Original Quantities ---
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// The price on the cargo item itself, separate from the customer-facing MinPrice, MaxPrice and
    /// DefaultPrice below.
    /// </summary>
    public decimal UnitPrice { get; set; }

    // --- Remaining Quantities ---
    public decimal RemainQuantity { get; set; }
    /// <summary>
    /// Remain values sit beside the original Quantity and Weight, so what has been sold is the
    /// difference between the two pairs.
    /// </summary>
    public decimal RemainWeight { get; set; }

    // --- Pricing Rules ---
    public string? CategoryPricesJson { get; set; }
    /// <summary>
    /// Each bound is nullable, so a null bound means no limit on that side.
    /// </summary>
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public decimal? DefaultPrice { get; set; }

    // --- Logic Flags ---
    public decimal AveragePackageWeight { get; set; }
    /// <summary>
    /// Read next to Weight, this is the packaging share that separates gross from net weight.
    /// </summary>
    public decimal PackagingWeight { get; set; }
    /// <summary>
    /// Nullable, so there are three states: true, false, and null when the product sets no value of
    /// its own.
    /// </summary>
    public bool? AllowNegativeInventory { get; set; }

    // --- Reception Metadata ---
    public string? SourceDriverName { get; set; }
    public string? ReceptionDescription { get; set; }

    // --- Settlement ---
    public bool IsSettled { get; set; }

    // --- Weighing/Measurement Flags ---
    /// <summary>0=No weighing required, 1=Required per item, 2=Required per invoice</summary>
    public int ControlMethod { get; set; }
    
    /// <summary>True if weight is estimated and may need re-weighing</summary>
    public bool IsEstimatedWeight { get; set; }
    
    /// <summary>True if weight was entered manually (not from scale) and should NOT be edited by user</summary>
    public bool IsSystemWeight { get; set; }
    
    /// <summary>True if quantity is estimated and may need adjustment</summary>
    public bool IsEstimatedQuantity { get; set; }
    
    /// <summary>True if quantity was set by system and should NOT be edited by user</summary>
    public bool IsSystemQuantity { get; set; }
}
