/*
 * Pairs an integer id with a title that defaults to an empty string, not null.
 */
namespace Quanobex.Identity.Application.DTOs;

public class LookupItemDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
}
