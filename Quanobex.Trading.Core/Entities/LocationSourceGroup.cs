using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// گروه محصولی مبدا (FexMojudiAshkhasGroup)
/// </summary>
public class LocationSourceGroup : BaseEntity, IMultiLocationEntity
{
    /// <summary>
    /// Defaults to location 1 when no location is assigned before saving.
    /// </summary>
    public int LocationId { get; set; } = 1;


    // FK به مبدا خرید
    public int ShipperSourceId { get; set; }
    /// <summary>
    /// Initialized with null! to satisfy nullable checks; it is expected to be loaded or set before
    /// use.
    /// </summary>
    public ShipperSource ShipperSource { get; set; } = null!;

    // FK به گروه محصول
    public int GroupId { get; set; }
}
