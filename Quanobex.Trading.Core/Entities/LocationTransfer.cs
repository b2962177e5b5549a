/*
 * Header of a stock transfer between two locations: it carries both location ids, optional driver
 * and vehicle details, a lifecycle status with timestamps, print counters, and the line items that
 * record what was sent and later received.
 */
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// هدر ناوگردانی موجودی بین معدن‌ها (اتاق ناوگردان)
/// </summary>
public class LocationTransfer : BaseEntity, IDualLocationEntity
{
    public string TransferCode { get; set; } = string.Empty;

    // پایه دوطرفه
    public int SourceLocationId { get; set; }
    /// <summary>
    /// Both ends are plain ids with no navigation property, unlike the driver and vehicle links
    /// below.
    /// </summary>
    public int DestinationLocationId { get; set; }

    // عملیات لجستیکی
    public int? DriverId { get; set; }
    public Driver? Driver { get; set; }

    public int? VehicleId { get; set; }
    public Vehicle? Vehicle { get; set; }

    public int? VehicleTypeId { get; set; }
    public VehicleType? VehicleType { get; set; }

    public string? Note { get; set; }

    // مدیریت چرخه حیات
    public LocationTransferStatus Status { get; set; }
    /// <summary>
    /// Both timestamps are nullable.
    /// </summary>
    public DateTime? FinalizedAt { get; set; }
    public DateTime? ExpireAt { get; set; }

    // شمارنده‌های چاپ
    public int DraftPrintCount { get; set; }
    public int FinalPrintCount { get; set; }

    // جدول جزئیات تحویل/دریافت
    public ICollection<LocationTransferItem> Items { get; set; } = new List<LocationTransferItem>();
}
