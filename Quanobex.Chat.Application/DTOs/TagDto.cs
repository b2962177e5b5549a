/*
 * A tag's id, title and optional color as returned to callers.
 */
namespace Quanobex.Chat.Application.DTOs;

public class TagDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Color { get; set; }
}
