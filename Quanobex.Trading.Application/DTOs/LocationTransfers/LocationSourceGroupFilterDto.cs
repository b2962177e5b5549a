/*
 * Paged filter for location-source groups: a required location, an optional group and an optional
 * text term.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class LocationSourceGroupFilterDto : BaseFilterDto
{
    public int LocationId { get; set; }
    public int? GroupId { get; set; }
    public string? Term { get; set; }
}
