using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// A packaging kind whose default weight is used when stock is counted by weight.
/// </summary>
public class PackagingType : BaseEntity
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// New packaging types are active by default.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// وزن پیش‌فرض بسته‌بندی (کیلوگرم) 
    /// این وزن هنگام جستجوی انبارگردانی در کاردکس محاسبه می‌شود.
    /// </summary>
    public decimal DefaultWeight { get; set; }
}
