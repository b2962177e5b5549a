namespace Quanobex.Trading.Application.DTOs.Dashboards.ReceptionDashboard;

/// <summary>
/// One received line on a dashboard card: what came in and what is left.
/// </summary>
public class ReceptionDashboardItemDto
{
    public string ProductName { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public string Title { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public decimal InitialQuantity { get; set; }
    public decimal InitialWeight { get; set; }
    public decimal RemainQuantity { get; set; }
    public decimal RemainWeight { get; set; }
}

/// <summary>
/// Weight sold per product on the dashboard's day.
/// </summary>
public class DailySalesSummaryDto
{
    public string ProductName { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public decimal TotalWeight { get; set; }
}
