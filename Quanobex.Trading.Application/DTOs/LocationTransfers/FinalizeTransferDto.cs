namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

/// <summary>
/// Dispatches a draft, with the actual amounts that left the source.
/// </summary>
public class FinalizeTransferDto
{
    /// <summary>Driver person ID (uses PersonBusinessRelation identity).</summary>
    public int DriverId { get; set; }
    
    /// <summary>Optional vehicle ID from the Vehicle lookup.</summary>
    public int? VehicleId { get; set; }
    
    /// <summary>Optional vehicle license plate (used when VehicleId is not set).</summary>
    public string? VehiclePlate { get; set; }
    
    public string? Note { get; set; }
    /// <summary>
    /// Matched to draft lines by Id; a null actual value leaves that amount unset in the request.
    /// </summary>
    public List<FinalizeTransferItemDto> Items { get; set; } = new();
}

public class FinalizeTransferItemDto
{
    public int Id { get; set; } // LocationTransferItemId
    public decimal? ActualQuantity { get; set; }
    public decimal? ActualWeight { get; set; }
}
