using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

/// <summary>
/// A tag assigned to a record, named by (EntityType, EntityId) like a context conversation.
/// </summary>
public class EntityTag : BaseEntity
{
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public int TagId { get; set; }
    public Tag Tag { get; set; } = null!;
}
