using System;
using System.Collections.Generic;
using Quanobex.Trading.Application.DTOs.Dashboards.DispatchDashboard;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Dashboards.ReceptionDashboard;

/// <summary>
/// نگاشت یک جعبه (Card) در داشبورد دریافت (یک بارنامه)
/// </summary>
public class ReceptionDashboardCardDto
{
    public int ManifestId { get; set; }
    public string ManifestCode { get; set; } = string.Empty;
    /// <summary>
    /// Holds the product name instead of the shipper name when the manifest is in master mode.
    /// </summary>
    public string HeaderTitle { get; set; } = string.Empty; // نام فروشنده یا نام محصول برای حالت ماستر

    public ReceptionMode Mode { get; set; }
    public DateTime? CargoDate { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Open and closed items are split server side so the card can render both groups without
    /// filtering.
    /// </summary>
    public List<ReceptionDashboardItemDto> OpenItems { get; set; } = new();
    public List<ReceptionDashboardItemDto> ClosedItems { get; set; } = new();

    public List<ProductSummaryDto> FooterSummaries { get; set; } = new();
}

/// <summary>
/// مدل کلی پاسخ داشبورد دریافت
/// </summary>
public class ReceptionDashboardResultDto
{
    public List<ReceptionDashboardCardDto> Cards { get; set; } = new();
    /// <summary>
    /// Sales summaries sit beside the cards so one request fills the whole dashboard.
    /// </summary>
    public List<DailySalesSummaryDto> SalesSummaries { get; set; } = new();
}
