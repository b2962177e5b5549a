/*
 * Shapes for cargo manifests at reception. They cover a filter and list row for monitoring, a
 * light result after a manifest is registered, the create request with its item lines, a draft
 * request, a request to move an item to another source or manifest, and a freight update. The
 * create request groups driver, vehicle, master source, master product, freight and driver payment
 * fields. Each item can name its shipper by id or by free text, with an auto-register flag.
 */
using System;
using System.Collections.Generic;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.CargoReceptions;

/// <summary>
/// مدل فیلترینگ پیشرفته بارنامه‌ها که از BaseFilterDto ارث‌بری می‌کند
/// </summary>
public class CargoManifestFilterDto : Shared.Application.DTOs.BaseFilterDto
{
    public string? ManifestCode { get; set; }
    
    /// <summary>
    /// There are two separate date ranges, one on CreatedAt and one on CargoDate, and each bound is
    /// optional.
    /// </summary>
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    
    public DateTime? CargoDateFrom { get; set; }
    public DateTime? CargoDateTo { get; set; }

    /// <summary>
    /// The driver and the shipper each take an exact id or a name term, and both are nullable.
    /// </summary>
    public int? DriverId { get; set; }
    public string? DriverNameTerm { get; set; }

    public int? ShipperId { get; set; }
    public string? ShipperNameTerm { get; set; }

    /// <summary>
    /// Contract types are filtered as int values, while CreateCargoItemDto carries the ContractType
    /// enum.
    /// </summary>
    public List<int>? ContractTypes { get; set; }

    /// <summary>
    /// Nullable, so the caller can leave it unset or ask for true or false. The same holds for
    /// IsGraded.
    /// </summary>
    public bool? IsClosed { get; set; }
    
    public bool? IsGraded { get; set; }
    public DateTime? GradedAtFrom { get; set; }
    public DateTime? GradedAtTo { get; set; }

    public string? Description { get; set; }
    public List<int>? FreightStatuses { get; set; }
}

/// <summary>
/// مدل خروجی آمار بارنامه‌های لیست مانیتورینگ (بدون بار کردن لیست کامل اقلام)
/// </summary>
public class CargoManifestListDto
{
    public int Id { get; set; }
    public string ManifestCode { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? CargoDate { get; set; }

    public int ShipperLegacyId { get; set; }
    public string ShipperName { get; set; } = string.Empty;
    public bool IsShipperTemporary { get; set; }

    public int DriverLegacyId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public bool IsDriverTemporary { get; set; }

    // آمار تجمیعی از SubQueries دیتابیس
    public string ContractTypes { get; set; } = string.Empty;

    public bool DriverAllowFreightPayment { get; set; }
    public decimal FreightAmount { get; set; }
    public decimal DriverPayTransferAmount { get; set; }
    public int? DriverPayTransferBankAccountId { get; set; }
    public string? Description { get; set; }

    public bool IsClosed { get; set; }
    public bool IsSettledInLegacy { get; set; }

    public bool IsGraded { get; set; }
    public DateTime? GradedAt { get; set; }
    public bool HasGradingDocuments { get; set; }
}

/// <summary>
/// مدل خروجی سبک برای نمایش نتیجه ثبت بارنامه (بدون اقلام)
/// </summary>
public class CargoReceptionResultDto
{
    public int Id { get; set; }
    public string ManifestCode { get; set; } = string.Empty;
    public ReceptionMode Mode { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public string VehiclePlate { get; set; } = string.Empty;
    public string? MasterSourceName { get; set; }
    public decimal FreightAmount { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    public int PrintCount { get; set; }
}

public class CreateCargoItemDto
{
    public int Id { get; set; }
    /// <summary>
    /// The shipper can be named by SourceId or by TemporaryShipperName, with AutoRegisterShipper
    /// and ShipperPersonId carried alongside. All are optional, and this class does not check which
    /// one is set.
    /// </summary>
    public int? SourceId { get; set; }
    public string? SourceNameUI { get; set; }
    public string? TemporaryShipperName { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public bool AutoRegisterShipper { get; set; }
    public int? ShipperPersonId { get; set; }
    public ContractType? ContractType { get; set; }
    public int? ProductId { get; set; }
    public string? Title { get; set; }
    public string? Grade { get; set; }
    /// <summary>
    /// Quantity, weight, unit price and line total are all nullable and held independently. This
    /// class does not compute LineTotal from the others.
    /// </summary>
    public decimal? Quantity { get; set; }
    public decimal? Weight { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? LineTotal { get; set; }
    public string? TrackingLog { get; set; }
    public int? PackagingTypeId { get; set; }
    public decimal? PackagingWeight { get; set; }
    /// <summary>
    /// Both system flags default to false.
    /// </summary>
    public bool IsSystemWeight { get; set; }
    public bool IsSystemQuantity { get; set; }
}

public class CreateCargoReceptionDto
{
    public int LocationId { get; set; }
    public string? ManifestCode { get; set; }
    public ReceptionMode Mode { get; set; }
    public DateTime? CargoDate { get; set; }

    /// <summary>
    /// Driver fields follow the same pattern as shippers: an id, a UI name, a temporary name, an
    /// auto-register flag and a person id, all optional.
    /// </summary>
    public int? DriverId { get; set; }
    public string? DriverNameUI { get; set; }
    public string? TemporaryDriverName { get; set; }
    public bool AutoRegisterDriver { get; set; }
    public int? DriverPersonId { get; set; }
    public string? DriverIban { get; set; }

    public int? VehicleId { get; set; }
    public bool AutoRegisterVehicle { get; set; }
    public int? VehicleTypeId { get; set; }
    /// <summary>
    /// VehiclePlate is the only non-nullable text field in this block, and it defaults to empty.
    /// </summary>
    public string VehiclePlate { get; set; } = string.Empty;

    /// <summary>
    /// The master source and master product repeat, at manifest level, the id, UI name and
    /// registration fields used for a single item.
    /// </summary>
    public int? MasterSourceId { get; set; }
    public string? MasterSourceNameUI { get; set; }
    public string? TemporaryMasterShipperName { get; set; }
    public bool AutoRegisterMasterShipper { get; set; }
    public int? MasterShipperPersonId { get; set; }
    public ContractType? MasterContractType { get; set; }

    public int? MasterProductId { get; set; }
    public string? MasterProductNameUI { get; set; }

    public decimal? FreightAmount { get; set; }
    public string? FreightDescription { get; set; }
    public List<string> FreightUrls { get; set; } = new();
    public List<string> WaybillUrls { get; set; } = new();

    public int? FreightBankAccountId { get; set; }
    /// <summary>
    /// DriverPayAmount, its cash and transfer parts, and the three costs are separate optional
    /// amounts. No sum between them is kept here.
    /// </summary>
    public decimal? DriverPayAmount { get; set; }
    public decimal? DriverPayCashAmount { get; set; }
    public decimal? DriverPayTransferAmount { get; set; }
    public int? DriverPayTransferBankAccountId { get; set; }
    public decimal? LaborCost { get; set; }
    public decimal? UnloadingCost { get; set; }
    public decimal? TippingCost { get; set; }

    public string? Description { get; set; }
    public int PrintCount { get; set; }
    public List<CreateCargoItemDto> Items { get; set; } = new();
    public bool IsSettledInLegacy { get; set; }
    /// <summary>
    /// Optional, so a request can carry its own creation time or leave it null.
    /// </summary>
    public DateTime? CreatedAt { get; set; }
    public DateTime? DriverPayDate { get; set; }
}

public class CreateManifestDraftDto
{
    /// <summary>
    /// Needs a driver id and a list of shipper source ids, and the list starts empty.
    /// </summary>
    public int DriverId { get; set; }
    public List<int> ShipperSourceIds { get; set; } = new();
}

public class MoveCargoItemDto
{
    public int CargoItemId { get; set; }

    /// <summary>
    /// Every target field is optional: a new source, a temporary shipper name or a target manifest
    /// may be sent.
    /// </summary>
    public int? NewSourceId { get; set; }
    public string? NewTemporaryShipperName { get; set; }
    public int? TargetManifestId { get; set; }

    public bool AutoRegisterShipper { get; set; }
    public int? ShipperPersonId { get; set; }
}

/// <summary>
/// مدل درخواست ویرایش جامع مالی و حمل و نقل بک‌آفیس انبار (سخت‌گیرانه)
/// </summary>
public class UpdateManifestFreightDto
{
    public decimal? DriverPayCashAmount { get; set; }
    public decimal? DriverPayTransferAmount { get; set; }
    public int? DriverPayTransferBankAccountId { get; set; }
    
    public decimal? LaborCost { get; set; }
    public decimal? UnloadingCost { get; set; }
    public decimal? TippingCost { get; set; }
    
    public string? FreightDescription { get; set; }
    public DateTime? DriverPayDate { get; set; }

    public string? DriverName { get; set; }
    public string? DriverIban { get; set; }

    /// <summary>
    /// Unlike in the create request, FreightUrls has no default here, so null and an empty list
    /// stay distinct.
    /// </summary>
    public List<string>? FreightUrls { get; set; } 
}
