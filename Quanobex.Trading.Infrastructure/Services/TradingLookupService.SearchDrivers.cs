/*
 * Builds driver lookup suggestions from two sources: registered drivers, and distinct temporary
 * driver names recorded on cargo manifests. Drivers can be narrowed by the optional incoming,
 * outgoing and vehicle-type filters, and both sources are narrowed by the search term. Drivers
 * become lookup items that carry their first default vehicle and JSON extra data. Temporary names
 * are then appended with negative ids, and the combined list is passed to SortLookupResults with
 * the term.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> SearchDriversAsync(string term, bool? isIncoming = null, bool? isOutgoing = null, int? vehicleTypeId = null, CancellationToken cancellationToken = default)
    {
        var driversQuery = _dbContext.Drivers
            .Include(d => d.Person)
            .Include(d => d.DefaultVehicles)
            .AsNoTracking();

        var tempNamesQuery = _dbContext.CargoManifests
            .AsNoTracking()
            .Where(x => x.TemporaryDriverName != null)
            .Select(x => x.TemporaryDriverName!)
            .Distinct();

        // A null filter leaves drivers unrestricted on that field; the vehicle-type filter keeps
        // drivers with at least one default vehicle of that type.
        if (isIncoming.HasValue) driversQuery = driversQuery.Where(d => d.IsIncoming == isIncoming.Value);
        if (isOutgoing.HasValue) driversQuery = driversQuery.Where(d => d.IsOutgoing == isOutgoing.Value);
        if (vehicleTypeId.HasValue) driversQuery = driversQuery.Where(d => d.DefaultVehicles.Any(v => v.VehicleTypeId == vehicleTypeId.Value));

        if (!string.IsNullOrWhiteSpace(term))
        {
            bool isNumber = int.TryParse(term, out int legacyId);
            // For a term like "123", the LegacyId clause also applies; for a non-numeric term,
            // isNumber is false and that clause matches nothing.
            driversQuery = driversQuery.Where(d => d.Person.FullName.Contains(term) || d.Person.Mobile.Contains(term) || (isNumber && d.Person.LegacyId == legacyId));
            tempNamesQuery = tempNamesQuery.Where(x => x.Contains(term));
        }

        // The int? cast makes FirstVehicleId null instead of 0 for a driver with no default
        // vehicles.
        var drivers = await driversQuery.Select(d => new
        {
            d.Id,
            d.Person.FullName,
            d.Person.LegacyId,
            FirstVehicleId = d.DefaultVehicles.Select(v => (int?)v.Id).FirstOrDefault(),
            FirstVehiclePlate = d.DefaultVehicles.Select(v => v.PlateNumber).FirstOrDefault(),
            d.AllowFreightPayment,
            d.IsIncoming
        }).ToListAsync(cancellationToken);

        var results = drivers.Select(d => new LookupItemDto
        {
            Id = d.Id,
            Title = d.FullName,
            SubTitle = d.LegacyId > 0 ? $"کد: {d.LegacyId}" : null,
            RelatedId = d.FirstVehicleId,
            ExtraData = JsonSerializer.Serialize(new { PlateNumber = d.FirstVehiclePlate, AllowPay = d.AllowFreightPayment, IsIncoming = d.IsIncoming })
        }).ToList();

        var tempNames = await tempNamesQuery.ToListAsync(cancellationToken);
        // Temporary entries get ids -2000000, -2000001, and so on, which stay apart from the
        // driver ids listed above.
        int tempId = -2000000;
        foreach (var t in tempNames)
        {
            // A name equal to an existing driver title is skipped. Added entries use the marker
            // "Temp" in place of JSON.
            if (!results.Any(x => x.Title == t)) results.Add(new LookupItemDto { Id = tempId--, Title = t, ExtraData = "Temp" });
        }

        return SortLookupResults(results, term, true);
    }
}
