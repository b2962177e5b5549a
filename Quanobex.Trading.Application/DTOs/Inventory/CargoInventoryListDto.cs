/*
 * One flattened cargo item row. It holds product and shipper display data, original and remaining
 * quantity and weight, prices, grading values, and flags marking estimated or system-supplied
 * weight and quantity.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Inventory;

public class CargoInventoryListDto
{
    public int Id { get; set; }
    public int ManifestId { get; set; }
    public int? LocationTransferId { get; set; }
    public int ProductLegacyId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string ContractType { get; set; } = string.Empty;
    public int ShipperLegacyId { get; set; }
    public string ShipperName { get; set; } = string.Empty;
    public bool IsShipperTemporary { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CargoDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// RemainQuantity and RemainWeight are separate fields kept next to the full Quantity and
    /// Weight.
    /// </summary>
    public decimal RemainQuantity { get; set; }
    public decimal RemainWeight { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// LineTotal is nullable while UnitPrice is not, so a row can lack a line total but always has
    /// a unit price value, possibly 0.
    /// </summary>
    public decimal? LineTotal { get; set; }
    public decimal? DefaultPrice { get; set; }
    /// <summary>
    /// Category prices arrive here as a JSON string rather than a dictionary.
    /// </summary>
    public string? CategoryPricesJson { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public bool IsClosed { get; set; }
    public bool IsSettledInLegacy { get; set; }
    public decimal? GradingScore { get; set; }
    public decimal? CalculatedScore { get; set; }
    public string? GradingParameters { get; set; }
    public string? PriceTrackingLog { get; set; }
    public bool IsEstimatedWeight { get; set; }
    public bool IsSystemWeight { get; set; }
    public bool IsEstimatedQuantity { get; set; }
    public bool IsSystemQuantity { get; set; }
}
