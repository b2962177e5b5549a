using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// نوع خودرو (Tvehicle.mdf → نسل قدیم)
/// </summary>
public class VehicleType : BaseEntity
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// The unit of capacity is not set here.
    /// </summary>
    public decimal Capacity { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Used only to order types in lists.
    /// </summary>
    public int SortOrder { get; set; } = 0;
}
