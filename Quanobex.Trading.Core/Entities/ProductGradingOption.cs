using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// گزینه‌های یک ویژگی محصول (Options / e.g. Avg_Moisture: 0, 0.25, 0.5, 25-70)
/// </summary>
public class ProductGradingOption : BaseEntity
{
    /// <summary>
    /// The grading parameter this option belongs to.
    /// </summary>
    public int ParameterId { get; set; }
    public ProductGradingParameter Parameter { get; set; } = null!;

    public string? Title { get; set; } // همان لیبل نمایشی (مثلاً: 25-70)
    /// <summary>
    /// Numeric value used in calculations; for the label "25-70", Value is 25.
    /// </summary>
    public decimal Value { get; set; } // مقدار عددی (مثلاً: 25)
}
