using Quanobex.Chat.Core.Enums;
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

/// <summary>
/// One history entry of a tag or follow-up action on a record; CreatedAt is the action date.
/// </summary>
public class EntityActionLog : BaseEntity
{
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string? LegacyId { get; set; }
    public string? Title { get; set; }
    public ActionType ActionType { get; set; }
    public string? ActorUserId { get; set; }
    public string? ActorDisplayName { get; set; }
    public string? TagTitle { get; set; }
    public DateTime? FollowUpDate { get; set; }
    public string? Description { get; set; }
}
