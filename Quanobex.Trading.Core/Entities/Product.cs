/*
 * Product master record holding display order, whether stock is counted by quantity or by weight,
 * point-of-sale and single-sale defaults, and sync state with the older system.
 */
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// محصول
/// </summary>
public class Product : BaseEntity, ISyncableEntity
{
    // ── سازگاری با نسل قبل ──
    public int LegacyId { get; set; }

    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    /// <summary>
    /// New products are controlled by quantity unless set otherwise.
    /// </summary>
    public InventoryControlMethod ControlMethod { get; set; } = InventoryControlMethod.Quantity;

    public bool IsPosDefault { get; set; }
    public bool IsSingleSaleDefault { get; set; }
    /// <summary>
    /// Nullable, so null is a third state distinct from an explicit true or false.
    /// </summary>
    public bool? AllowNegativeInventory { get; set; }
    public bool ShowInOpenInventory { get; set; } = true;

    public string? ImageUrl { get; set; }

    // ── همگام‌سازی با نسل قبل ──
    public bool IsSyncedToLegacy { get; set; }
    public DateTime? SyncedAt { get; set; }

    // ISyncableEntity explicit mapping
    int ISyncableEntity.Id { get => Id; set => Id = value; }
}
