/*
 * Filter for one driver's shipper sources: DriverId is non-nullable, while legacy id and term are
 * optional.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Drivers;

public class DriverShipperFilterDto : BaseFilterDto
{
    public int DriverId { get; set; }
    public int? LegacyId { get; set; }
    public string? Term { get; set; }
}
