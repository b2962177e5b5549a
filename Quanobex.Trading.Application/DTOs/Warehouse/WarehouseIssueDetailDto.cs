/*
 * Extends the issue creation form with the saved Id, IssueCode and creation time. It adds display
 * names and LocationId, plus the item's PrintCount, ItemStatus and VendorTitle.
 */
namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class WarehouseIssueDetailDto : CreateWarehouseIssueDto
{
    public int Id { get; set; }
    public string IssueCode { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    // نام های نمایشی
    public string ItemTitle { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public int LocationId { get; set; }

    // فیلدهای مدیریتی کالای انبار
    public int PrintCount { get; set; }
    public int ItemStatus { get; set; }
    public string? VendorTitle { get; set; }
}
