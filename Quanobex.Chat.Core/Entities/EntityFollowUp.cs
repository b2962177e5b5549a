using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

/// <summary>
/// The one follow-up date of a record.
/// </summary>
public class EntityFollowUp : BaseEntity
{
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public DateTime FollowUpDate { get; set; }
    public string? Description { get; set; }
}
