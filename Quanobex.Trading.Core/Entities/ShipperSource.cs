using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// مبدا/معدن خرید (FexMojudiAshkhasTitle نسل قدیم)
/// </summary>
public class ShipperSource : BaseEntity, ISyncableEntity
{
    /// <summary>
    /// Owning shipper.
    /// </summary>
    public int ShipperId { get; set; }
    public Shipper Shipper { get; set; } = null!;

    public string Title { get; set; } = string.Empty;  // مثلاً "معدن A - دامنه شمال"
    /// <summary>
    /// Optional area of the source site.
    /// </summary>
    public decimal? Area { get; set; } // مساحت مبدا خرید (این داده در نسل قدیم انیواری / RooyeAnbar صرفا در گزارش behin استفاده میشود. میتوان مساحت در ماژول معادن قرار بگیرد)
    /// <summary>
    /// Freight payment is allowed by default.
    /// </summary>
    public bool AllowFreightPayment { get; set; } = true;

    // سازگاری نسل قدیم
    public int? LegacyPersonId { get; set; }
    public int? LegacyFexInventoryId { get; set; }

    public bool IsSyncedToLegacy { get; set; } = false;
    /// <summary>
    /// Set along with IsSyncedToLegacy; null means the source has never been synced.
    /// </summary>
    public DateTime? SyncedAt { get; set; }

    // ISyncableEntity explicit mapping
    int ISyncableEntity.Id { get => Id; set => Id = value; }

    /// <summary>
    /// Navigation collections; they are filled only when loaded.
    /// </summary>
    public ICollection<CargoReception> MasterCargoReceptions { get; set; } = new List<CargoReception>();
    public ICollection<CargoItem> ItemizedCargos { get; set; } = new List<CargoItem>();
    public ICollection<ShipperSourceProduct> Products { get; set; } = new List<ShipperSourceProduct>();
    public ICollection<DriverShipper> DriverShippers { get; set; } = new List<DriverShipper>();
}
