/*
 * A tag's title and optional color, assigned to records through EntityTag.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class Tag : BaseEntity
{
    public string Title { get; set; } = string.Empty;
    public string? Color { get; set; }
}
