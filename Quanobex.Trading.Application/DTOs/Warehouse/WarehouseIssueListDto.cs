/*
 * Shows one warehouse issue row, flattening the source, receiver, item, amount, price, status,
 * dates, print count, document flag and advance contract link into display fields.
 */
namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class WarehouseIssueListDto
{
    public int Id { get; set; }
    public string IssueCode { get; set; } = string.Empty;
    public int SourceLegacyId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public string? ReceiverNationalCode { get; set; }
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverMobile { get; set; } = string.Empty;
    public string ItemTitle { get; set; } = string.Empty;
    public int ItemLegacyId { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Price and LineTotal stay nullable as in CreateWarehouseIssueDto, whereas Amount above is a
    /// plain decimal here.
    /// </summary>
    public decimal? Price { get; set; }
    public decimal? LineTotal { get; set; }

    // فیلدهای مدیریتی کالای انبار
    public int ItemStatus { get; set; }
    public string? VendorTitle { get; set; }

    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// PreInvoiceDate is non-nullable here, unlike in CreateWarehouseIssueDto, so every row carries
    /// a date value.
    /// </summary>
    public DateTime PreInvoiceDate { get; set; }
    public int PrintCount { get; set; }
    public bool HasDocuments { get; set; } // آیا فایل مدرک ضمیمه دارد؟

    /// <summary>
    /// This is nullable and stays null when the row carries no advance contract Id.
    /// </summary>
    public int? AdvanceContractId { get; set; }
}
