/*
 * Full detail of one cargo dispatch. The header holds customer, driver, vehicle, freight, status
 * and print counts, and Items holds one CargoDispatchDetailItemDto per dispatched line. Each line
 * points back to its cargo item and source, and carries its quantity and weight as initial,
 * requested and available pairs.
 */
using System;
using System.Collections.Generic;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.CargoDispatches;

public class CargoDispatchDetailDto
{
    public int Id { get; set; }
    public string DispatchCode { get; set; } = string.Empty;
    public int LocationId { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerMobile { get; set; }
    public string? CustomerAddress { get; set; }
    public int? DriverId { get; set; }
    /// <summary>
    /// Non-nullable and empty by default, even though DriverId may be null.
    /// </summary>
    public string DriverName { get; set; } = string.Empty;
    public string? VehiclePlate { get; set; }
    public int? VehicleTypeId { get; set; }
    public decimal FreightAmount { get; set; }
    public string? FreightDescription { get; set; }
    public CargoDispatchStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? FinalizedAt { get; set; }
    public int DraftPrintCount { get; set; }
    public int FinalPrintCount { get; set; }
    public List<string> WaybillUrls { get; set; } = new();

    public List<CargoDispatchDetailItemDto> Items { get; set; } = new();
    /// <summary>
    /// Pallet details are passed as a raw JSON string, and this class does not parse it.
    /// </summary>
    public string? PalletDetailsJson { get; set; }
}

public class CargoDispatchDetailItemDto
{
    public int Id { get; set; }
    public int CargoItemId { get; set; }
    public int TempCode { get; set; }
    public int SourceId { get; set; }
    public string ShipperName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public decimal InitialQuantity { get; set; }
    public decimal InitialWeight { get; set; }
    /// <summary>
    /// Quantity and weight come in three pairs: initial, requested and available. Each is a
    /// separate value set by whoever fills the DTO.
    /// </summary>
    public decimal RequestedQuantity { get; set; }
    public decimal RequestedWeight { get; set; }
    public decimal AvailQuantity { get; set; }
    public decimal AvailWeight { get; set; }
    public bool IsAllInventory { get; set; }
    public string? SourceDriverName { get; set; }
    public int? PalletNumber { get; set; }
    public bool IsSettled { get; set; }
    /// <summary>
    /// A nullable bool, so it has three states: unset, true or false.
    /// </summary>
    public bool? AllowNegativeInventory { get; set; }
}
