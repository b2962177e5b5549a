/*
 * Request to set a record's follow-up date, given as Persian-calendar text, with optional
 * description, legacy number and title.
 */
namespace Quanobex.Chat.Application.DTOs;

public class SetFollowUpDto
{
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    /// <summary>
    /// Persian date, e.g. "1402/10/09".
    /// </summary>
    public string FollowUpDate { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? LegacyId { get; set; }
    public string? Title { get; set; }
}
