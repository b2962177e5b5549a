namespace Quanobex.Shared.Kernel.Interfaces;

/// <summary>
/// An entity that is sent to the legacy system.
/// </summary>
public interface ISyncableEntity
{
    int Id { get; set; }
    bool IsSyncedToLegacy { get; set; }
    DateTime? SyncedAt { get; set; }
}
