/*
 * One history entry of an action on a record, as returned to callers: the record's type, id,
 * legacy number and title, the action's name and date, the actor, and the tag title or follow-up
 * date involved.
 */
namespace Quanobex.Chat.Application.DTOs;

public class HistoryTimelineDto
{
    public int Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string? LegacyId { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// Name of the ActionType member.
    /// </summary>
    public string ActionType { get; set; } = string.Empty;
    public DateTime ActionDate { get; set; }
    public string? ActorUserId { get; set; }
    public string? ActorDisplayName { get; set; }
    public string? TagTitle { get; set; }
    public DateTime? FollowUpDate { get; set; }
    public string? Description { get; set; }
}
