/*
 * Filters the products of one source by a required SourceId, with optional Term and
 * ProductLegacyId.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Shippers;

public class ShipperSourceProductFilterDto : BaseFilterDto
{
    public int SourceId { get; set; }
    public string? Term { get; set; }
    public int? ProductLegacyId { get; set; }
}
