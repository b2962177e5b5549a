using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Customers;

/// <summary>
/// Customer search; categories and types are multi-select lists.
/// </summary>
public class CustomerFilterDto : BaseFilterDto
{
    public string? Term { get; set; }
    public int? LegacyId { get; set; }
    public DateTime? BirthDate { get; set; }
    public List<int>? CategoryIds { get; set; }         // تغییر به لیست اعداد
    public List<int>? Types { get; set; }               // جدید: فیلتر چند گزینه‌ای نوع مشتری
    public bool? IsIncompleteOnly { get; set; }
}
