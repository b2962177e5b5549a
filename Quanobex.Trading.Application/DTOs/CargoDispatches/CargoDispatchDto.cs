/*
 * Request and response shapes for cargo dispatches. They cover a list filter and list row, a draft
 * built from cargo items, the finalize step with actual quantities, an update of a finalized
 * dispatch, and a flat daily report row. Finalize and update share FinalizeDispatchItemDto for
 * their lines, and each line is addressed by DispatchItemId.
 */
using System;
using System.Collections.Generic;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.CargoDispatches;

public class CargoDispatchFilterDto : Shared.Application.DTOs.BaseFilterDto
{
    public string? DispatchCode { get; set; }
    public int? CustomerId { get; set; }
    public int? DriverId { get; set; }
    public List<int>? Statuses { get; set; }
    public DateTime? CreatedAtFrom { get; set; }
    /// <summary>
    /// Either bound of the creation date range can be left null.
    /// </summary>
    public DateTime? CreatedAtTo { get; set; }
}

public class CargoDispatchListDto
{
    public int Id { get; set; }
    public string DispatchCode { get; set; } = string.Empty;
    /// <summary>
    /// List rows carry legacy ids for the customer and driver, while the detail DTO carries
    /// CustomerId and DriverId.
    /// </summary>
    public int CustomerLegacyId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerAlias { get; set; } = string.Empty;

    public int DriverLegacyId { get; set; }
    public string DriverName { get; set; } = string.Empty;

    public string? VehiclePlate { get; set; }
    public CargoDispatchStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateDispatchDraftDto
{
    public int CustomerId { get; set; }
    public int? VehicleTypeId { get; set; }
    public List<DispatchDraftItemDto> Items { get; set; } = new();
}

public class DispatchDraftItemDto
{
    public int CargoItemId { get; set; }
    /// <summary>
    /// Both amounts are optional and sit beside IsAllInventory. This class holds no rule for
    /// choosing between them.
    /// </summary>
    public decimal? RequestedQuantity { get; set; }
    public decimal? RequestedWeight { get; set; }
    public bool IsAllInventory { get; set; }
    public int? PalletNumber { get; set; }
}

public class FinalizeDispatchDto
{
    /// <summary>
    /// A driver can be sent as an id or as TempDriverName, with IsTempDriver carried alongside. The
    /// DTO itself does not tie these together.
    /// </summary>
    public int? DriverId { get; set; }
    public string? TempDriverName { get; set; }
    public bool IsTempDriver { get; set; }
    public int? VehicleId { get; set; }
    public string? VehiclePlate { get; set; }
    public int? VehicleTypeId { get; set; }
    public decimal? FreightAmount { get; set; }
    public string? FreightDescription { get; set; }
    /// <summary>
    /// WaybillUrls and Items start as empty lists, so they are not null unless they are set to
    /// null.
    /// </summary>
    public List<string> WaybillUrls { get; set; } = new();
    public List<FinalizeDispatchItemDto> Items { get; set; } = new();
    public string? PalletDetailsJson { get; set; }
}

public class FinalizeDispatchItemDto
{
    public int DispatchItemId { get; set; }
    public decimal? ActualQuantity { get; set; }
    public decimal? ActualWeight { get; set; }
    public int? PalletNumber { get; set; }
    public string? TrackingLog { get; set; }
}

/// <summary>
/// Has the same fields as FinalizeDispatchDto, except PalletDetailsJson.
/// </summary>
public class UpdateFinalizedDispatchDto
{
    public int? DriverId { get; set; }
    public string? TempDriverName { get; set; }
    public bool IsTempDriver { get; set; }
    public int? VehicleId { get; set; }
    public string? VehiclePlate { get; set; }
    public int? VehicleTypeId { get; set; }
    public decimal? FreightAmount { get; set; }
    public string? FreightDescription { get; set; }
    public List<string> WaybillUrls { get; set; } = new();

    public List<FinalizeDispatchItemDto> Items { get; set; } = new();
}

public class DailyDispatchReportDto
{
    public string DispatchCode { get; set; } = string.Empty;
    /// <summary>
    /// One flat row that mixes dispatch fields, such as DispatchCode and FreightAmount, with
    /// product fields, such as ProductCode, Quantity and UnitPrice. DateR is a string, not a
    /// DateTime.
    /// </summary>
    public string DateR { get; set; } = string.Empty;
    public string NoMachin { get; set; } = string.Empty;
    public int CustomerCode { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string KharidName { get; set; } = string.Empty;
    public decimal FreightAmount { get; set; }
    public string MizanName { get; set; } = string.Empty;
    public int SourceBarnamehId { get; set; }
    public int ProductCode { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Weight { get; set; }
    public decimal UnitPrice { get; set; }
}
