/*
 * Response shape for the dispatch dashboard. It holds reception vehicle cards and dispatch vehicle
 * cards, and each card has item lines and per-product totals. Both card kinds share
 * ProductSummaryDto for these totals.
 */
using System.Collections.Generic;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Dashboards.DispatchDashboard;

public class DispatchVehicleCardDto
{
    public int Id { get; set; }
    public string CustomerAlias { get; set; } = string.Empty;
    public DispatchVehicleStatus Status { get; set; }
    public int? DestinationLocationId { get; set; }
    public string VehicleTypeName { get; set; } = string.Empty;
    public decimal VehicleCapacity { get; set; }
    /// <summary>
    /// IsTransfer is a plain flag that sits beside the optional DestinationLocationId.
    /// </summary>
    public bool IsTransfer { get; set; }

    public List<DispatchVehicleItemDto> Items { get; set; } = new();

    /// <summary>
    /// Totals and product summaries are carried beside Items, and this class does not compute them
    /// from the items.
    /// </summary>
    public decimal TotalQuantity { get; set; }
    public decimal TotalWeight { get; set; }
    public List<ProductSummaryDto> ProductSummaries { get; set; } = new();
}

public class ProductSummaryDto
{
    public string ProductName { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public decimal TotalQuantity { get; set; }
    public decimal TotalWeight { get; set; }
}

public class DispatchVehicleItemDto
{
    public int CargoItemId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// Both scores are nullable, and the grading parameters are passed as a single string.
    /// </summary>
    public decimal? GradingScore { get; set; }
    public decimal? CalculatedScore { get; set; }
    public string? GradingParameters { get; set; }
}

public class ReceptionVehicleCardDto
{
    /// <summary>
    /// Nullable, so a card can exist without a driver id.
    /// </summary>
    public int? DriverId { get; set; }
    public bool IsMuted { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public ReceptionVehicleStatus Status { get; set; }
    /// <summary>
    /// A reception vehicle's items are split into unallocated and allocated lists, and each list
    /// starts empty.
    /// </summary>
    public List<ReceptionVehicleItemDto> UnallocatedItems { get; set; } = new();
    public List<ReceptionVehicleItemDto> AllocatedItems { get; set; } = new();
    public List<ProductSummaryDto> FooterSummaries { get; set; } = new();
}

public class ReceptionVehicleItemDto
{
    public int CargoItemId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public decimal InitialQuantity { get; set; }
    public decimal InitialWeight { get; set; }
    /// <summary>
    /// Initial and current quantity and weight are held side by side as separate values.
    /// </summary>
    public decimal CurrentQuantity { get; set; }
    public decimal CurrentWeight { get; set; }
    public decimal? GradingScore { get; set; }
    public decimal? CalculatedScore { get; set; }
    public string? GradingParameters { get; set; }
    public string? CustomerAlias { get; set; }
}

public class DispatchDashboardResultDto
{
    public List<ReceptionVehicleCardDto> ReceptionVehicles { get; set; } = new();
    public List<DispatchVehicleCardDto> DispatchVehicles { get; set; } = new();
}
