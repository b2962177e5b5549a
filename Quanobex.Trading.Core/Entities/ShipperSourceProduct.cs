using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// محصولات مجاز برای هر مبدا — جایگزین: معدن-محصول-قرارداد در اسکیواف
/// </summary>
public class ShipperSourceProduct : BaseEntity
{
    /// <summary>
    /// Join row linking a source to a product it is allowed to supply.
    /// </summary>
    public int ShipperSourceId { get; set; }
    public ShipperSource ShipperSource { get; set; } = null!;

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
}
