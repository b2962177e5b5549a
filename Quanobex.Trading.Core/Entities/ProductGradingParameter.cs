using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// ویژگی‌های کیفی محصول (Features / e.g. Avg_Moisture, Avg_Origin, Ziast_Wood)
/// </summary>
public class ProductGradingParameter : BaseEntity
{
    /// <summary>
    /// Each grading parameter belongs to one product.
    /// </summary>
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    public ICollection<ProductGradingOption> Options { get; set; } = new List<ProductGradingOption>();

    public string Title { get; set; } = string.Empty; // عنوان ویژگی (رطوبت / مبدا / ناخالصی)
    /// <summary>
    /// Sets the order in which parameters are opened at the weighbridge.
    /// </summary>
    public int SortOrder { get; set; } // ترتیب باز شدن باسکول
}
