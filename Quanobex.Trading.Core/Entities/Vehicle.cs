/*
 * Vehicle record with a plate number, an optional type and default driver, and its linked cargo
 * manifests.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// وسیله نقلیه — جدیدتر از نسل قدیم (Fleet)
/// </summary>
public class Vehicle : BaseEntity
{
    public string PlateNumber { get; set; } = string.Empty;

    public int? VehicleTypeId { get; set; }
    public VehicleType? Type { get; set; }

    /// <summary>
    /// Nullable; a vehicle need not have a default driver.
    /// </summary>
    public int? DefaultDriverId { get; set; }
    public Driver? DefaultDriver { get; set; }

    public ICollection<CargoManifest> CargoManifests { get; set; } = new List<CargoManifest>();
}
