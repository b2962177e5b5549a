/*
 * Filter for freight payment requests by document code, term, several numeric statuses and an
 * optional creation date range.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Drivers;

public class FreightPaymentRequestFilterDto : BaseFilterDto
{
    public string? DocumentCode { get; set; }
    public string? Term { get; set; }
    public List<int>? Statuses { get; set; }

    // فیلتر زمانی برای بازه تاریخ ایجاد
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
}
