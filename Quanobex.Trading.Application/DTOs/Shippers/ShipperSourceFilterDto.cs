/*
 * Filters one shipper's sources by a required ShipperId, with optional Term and LegacyId.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Shippers;

public class ShipperSourceFilterDto : BaseFilterDto
{
    public int ShipperId { get; set; }
    public string? Term { get; set; }
    public int? LegacyId { get; set; }
}
