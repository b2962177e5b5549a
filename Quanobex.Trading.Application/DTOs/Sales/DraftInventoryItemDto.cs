namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// A draft line that points back at the cargo item it was taken from.
/// </summary>
public class DraftInventoryItemDto
{
    /// <summary>The original cargo item this draft line references.</summary>
    public int CargoItemId { get; set; }
    /// <summary>Product selected for this draft line.</summary>
    public int ProductId { get; set; }
    /// <summary>
    /// Nullable so a line can be saved before its quantity or weight is known.
    /// </summary>
    public decimal? Quantity { get; set; }
    public decimal? Weight { get; set; }
    public bool IsNetWeight { get; set; }
    public decimal? Price { get; set; }
    public string? Comment { get; set; }
    public string? TrackingLog { get; set; }
    public string? PriceTrackingLog { get; set; }
    public string? ScaleId { get; set; }
    public string? ScaleNumber { get; set; }
}
