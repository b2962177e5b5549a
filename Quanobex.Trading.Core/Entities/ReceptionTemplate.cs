using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// قالب‌های پذیرش (ریشرش نسل قدیم - قالب‌های خرید از معدن/موجودی)
/// </summary>
public class ReceptionTemplate : BaseEntity
{
    /// <summary>
    /// A template that lists the products offered at reception in a given mode.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public ReceptionMode Mode { get; set; }
    /// <summary>
    /// Nothing here limits the system to a single default template.
    /// </summary>
    public bool IsDefault { get; set; } // آیا به عنوان قالب پیشفرض دروازه اصلی لود می‌شود؟

    // کالاهای این قالب
    public ICollection<ReceptionTemplateItem> Items { get; set; } = new List<ReceptionTemplateItem>();
}
