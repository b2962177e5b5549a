namespace Quanobex.Shared.Kernel.Domain;

/// <summary>
/// A legacy record still to be deleted on the legacy server (EntityType names its table, e.g. "ParDar").
/// </summary>
public class SyncDeleteQueue : BaseEntity
{
    public string EntityType { get; set; } = string.Empty;
    public int LegacyId { get; set; }
}
