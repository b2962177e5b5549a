namespace Quanobex.Shared.Kernel.Domain;

/// <summary>
/// An error raised while syncing one entity to the legacy system.
/// </summary>
public class SyncErrorLog : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string? StackTrace { get; set; }
}
