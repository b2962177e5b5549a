namespace Quanobex.Chat.Application.DTOs;

public class AssignTagDto
{
    public int TagId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    /// <summary>
    /// The record's legacy number and title, kept in the history for the report's filters.
    /// </summary>
    public string? LegacyId { get; set; }
    public string? Title { get; set; }
}
