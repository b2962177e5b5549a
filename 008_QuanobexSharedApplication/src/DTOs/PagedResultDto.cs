using System.Text.Json.Serialization;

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

    /// <summary>
    /// Another name some callers use for Data; not serialized twice.
    /// </summary>
    [JsonIgnore]
    public List<T> Items { get => Data; set => Data = value; }

    /// <summary>
    /// Another name some callers use for Page; not serialized twice.
    /// </summary>
    [JsonIgnore]
    public int PageNumber { get => Page; set => Page = value; }

    public List<int> ValidRejectedLegacyIds { get; set; } = new();

    public PagedResultDto() { }

    public PagedResultDto(List<T> items, int totalCount, int pageNumber, int pageSize)
    {
        Data = items;
        TotalCount = totalCount;
        Page = pageNumber;
        PageSize = pageSize;
    }

    public static PagedResultDto<T> Create(List<T> items, int totalCount, int page, int pageSize) => new(items, totalCount, page, pageSize);
}
