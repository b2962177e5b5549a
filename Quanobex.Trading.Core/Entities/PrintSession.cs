using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// نشست چاپ گروهی با کد کوتاه
/// </summary>
public class PrintSession : BaseEntity
{
    /// <summary>
    /// Short code that refers to a batch print session.
    /// </summary>
    public string ShortCode { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    /// <summary>
    /// The order of ids in this JSON array is the print order.
    /// </summary>
    public string OrderedIdsJson { get; set; } = string.Empty; // شناسه‌های مرتب‌شده به صورت JSON
}
