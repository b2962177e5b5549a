namespace Quanobex.Shared.Kernel.Domain;

/// <summary>
/// Entities marked deleted instead of removed; ApplySoftDeleteFilters hides them from queries.
/// </summary>
public interface ISoftDelete
{
    bool IsDeleted { get; set; }
}
