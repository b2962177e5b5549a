namespace Quanobex.Trading.Core.Enums;

public enum InventoryControlMethod
{
    /// <summary>
    /// Counts stock by number of units.
    /// </summary>
    Quantity = 1, // موجودی می‌شمارد
    /// <summary>
    /// Counts stock by weight.
    /// </summary>
    Weight = 2    // موجودی می‌کشد
}
