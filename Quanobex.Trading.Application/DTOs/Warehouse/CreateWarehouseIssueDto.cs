using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.Warehouse;

/// <summary>
/// An issue against one source and one item, optionally tied to a specific inbound line.
/// </summary>
public class CreateWarehouseIssueDto
{
    public int SourceId { get; set; }
    public string? ReceiverNationalCode { get; set; }
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverMobile { get; set; } = string.Empty;
    public int ItemId { get; set; }
    /// <summary>
    /// Null when the issue is not drawn from one particular inbound line.
    /// </summary>
    public int? WarehouseInboundItemId { get; set; }

    // فیلدهای مالی و سکه\u200Cی اکسل (اختیاری تا اگر کاربر فقط به عنوان خروج از دفتر اصلی، تعدادی خروج زد)
    public decimal? Amount { get; set; }
    public decimal? Price { get; set; }
    public decimal? LineTotal { get; set; }
    /// <summary>
    /// Null when no pre-invoice date is given; the list view exposes a non-null date.
    /// </summary>
    public DateTime? PreInvoiceDate { get; set; }

    // 👇 آدرس فایل های آپلود شده را مستقیماً می گیرد و در دیتابیس ذخیره می کند
    public List<string> DocumentUrls { get; set; } = new();
}
