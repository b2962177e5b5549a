namespace Quanobex.Shared.Application.DTOs;

/// <summary>
/// کلاس پاسخ استاندارد صفحه‌بندی شده
/// </summary>
public class PagedResultDto<T>
{
    public List<T> Data { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
