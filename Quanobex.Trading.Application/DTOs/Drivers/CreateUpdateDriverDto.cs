/*
 * Driver create/update payload. The incoming, outgoing and freight-payment flags default to true
 * when a client omits them.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Drivers;

public class CreateUpdateDriverDto
{
    /// <summary>
    /// PersonId and LegacyId are plain ints, so values the client omits arrive as 0.
    /// </summary>
    public int PersonId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string? NationalCode { get; set; }
    public string? PlateNumber { get; set; }
    public int? VehicleTypeId { get; set; }
    public bool IsIncoming { get; set; } = true;
    public bool IsOutgoing { get; set; } = true;
    public bool AllowFreightPayment { get; set; } = true;
    public int LegacyId { get; set; }
}
