namespace Quanobex.Shared.Application.DTOs;

/// <summary>
/// کلاس پایه استاندارد فیلترهای جستجوی سرور با پشتیبانی از صفحه‌بندی و مرتب‌سازی
/// </summary>
public class BaseFilterDto
{
    /// <summary>
    /// Pages start at 1.
    /// </summary>
    public int Page { get; set; } = 1;
    /// <summary>
    /// Page size defaults to 100 rows.
    /// </summary>
    public int PageSize { get; set; } = 100;
    public string? SortBy { get; set; }
    public bool SortDescending { get; set; } = false;
}
