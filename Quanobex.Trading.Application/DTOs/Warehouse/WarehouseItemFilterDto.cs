/*
 * Filters warehouse items on term, active state, LegacyId and default source, and each of these is
 * nullable.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class WarehouseItemFilterDto : BaseFilterDto
{
    public string? Term { get; set; }
    public bool? IsActive { get; set; }
    public int? LegacyId { get; set; }
    public int? DefaultSourceId { get; set; }
}
