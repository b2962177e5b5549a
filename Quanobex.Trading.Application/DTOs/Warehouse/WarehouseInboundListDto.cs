using System;

namespace Quanobex.Trading.Application.DTOs.Warehouse;

/// <summary>
/// One summary row per receipt with quantities totalled over its lines.
/// </summary>
public class WarehouseInboundListDto
{
    public int Id { get; set; }
    public string InboundCode { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty; // نام صاحب کالا
    public int SourceLegacyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string ItemTitle { get; set; } = string.Empty;
    public int ItemLegacyId { get; set; }
    public bool IsClosed { get; set; }
    /// <summary>
    /// Sum of line quantities; TotalRemainQuantity falls to zero once everything has been issued.
    /// </summary>
    public decimal TotalQuantity { get; set; }
    public decimal TotalRemainQuantity { get; set; } // مجموع تعداد باقی مانده در تمام اقلام
    public bool HasDocuments { get; set; } // 👇 آیا فایل مدرک ضمیمه دارد؟
}
