/*
 * Generic lookup entry: an id and title, plus optional subtitle, related id, extra data and image
 * URL.
 */
namespace Quanobex.Trading.Application.DTOs.Lookups;

public class LookupItemDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? SubTitle { get; set; }
    public int? RelatedId { get; set; }
    public string? ExtraData { get; set; }
    public string? ImageUrl { get; set; }
}
