/*
 * Records value changes for a cargo item as entries in a JSON log string stored on the item, and
 * picks a key for a manifest's driver. Each logged change reads the whole log, appends one entry
 * and writes it back.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoInventoryService : ICargoInventoryService
{
    internal static void WriteAuditLog(CargoItem item, decimal? oldVal, decimal? newVal, string colName)
    {
        decimal oldV = oldVal ?? 0;
        decimal newV = newVal ?? 0;
        // Null counts as zero, so a change from null to 0 (or back) adds no entry.
        if (oldV == newV) return;
        List<object> log;
        if (!string.IsNullOrWhiteSpace(item.PriceTrackingLog))
        {
            // Earlier entries pass through as untyped objects and are serialized again unchanged,
            // with the new entry added last.
            log = JsonSerializer.Deserialize<List<object>>(item.PriceTrackingLog) ?? new List<object>();
        }
        else
        {
            log = new List<object>();
        }
        var now = TrueAppTime.TehranTime;
        string timestamp = now.ToString("HH:mm") + " " + now.ToPersianDateString("/");
        log.Add(new { Time = timestamp, Col = colName, Val = newV });
        item.PriceTrackingLog = JsonSerializer.Serialize(log);
    }

    internal static string GetDriverKey(CargoManifest m)
    {
        string driverId;
        if (m.DriverId.HasValue)
        {
            driverId = m.DriverId.Value.ToString();
        }
        else
        {
            driverId = null;
        }
        string temporaryDriverName = m.TemporaryDriverName?.Trim();
        // The driver id wins over the trimmed temporary name. Without either, each call returns a
        // new random GUID, so such manifests never share a key.
        return driverId ?? temporaryDriverName ?? Guid.NewGuid().ToString();
    }
}
