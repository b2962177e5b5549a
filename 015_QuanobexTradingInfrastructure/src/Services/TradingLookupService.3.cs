using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.SqlServer.Context;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> GetDriversLookupAsync(bool? isIncoming, bool? isOutgoing, int? vehicleTypeId, string? term, CancellationToken cancellationToken)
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

        // A null flag means no filtering on that property.
        if (isIncoming.HasValue) driversQuery = driversQuery.Where(d => d.IsIncoming == isIncoming.Value);
        if (isOutgoing.HasValue) driversQuery = driversQuery.Where(d => d.IsOutgoing == isOutgoing.Value);
        if (vehicleTypeId.HasValue) driversQuery = driversQuery.Where(d => d.DefaultVehicles.Any(v => v.VehicleTypeId == vehicleTypeId.Value));

        if (!string.IsNullOrWhiteSpace(term))
        {
            // A numeric term also matches LegacyId. For example, "0042" parses to 42, and that
            // match is combined with the text matches.
            bool isNumber = int.TryParse(term, out int legacyId);
            driversQuery = driversQuery.Where(d => d.Person.FullName.Contains(term) || d.Person.Mobile.Contains(term) || (isNumber && d.Person.LegacyId == legacyId));
            // The free-typed names are narrowed by the same term as the drivers.
            tempNamesQuery = tempNamesQuery.Where(x => x.Contains(term));
        }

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

        // The free-typed names are loaded only after the drivers, because each one is checked
        // against the driver results already built.
        var tempNames = await tempNamesQuery.ToListAsync(cancellationToken);
        // Temporary drivers get negative ids counting down from -2000000, so they never clash with
        // real driver ids. For example, the first three unmatched names get -2000000, -2000001 and
        // -2000002.
        int tempTempId = -2000000;
        foreach (var t in tempNames)
        {
            // A free-typed name is skipped when a real driver already has exactly that title. The
            // check compares the text exactly, in memory, so a name that differs only in case or
            // spacing is still added.
            if (!results.Any(x => x.Title == t)) results.Add(new LookupItemDto { Id = tempTempId--, Title = t, ExtraData = "Temp" });
        }

        return SortLookupResults(results, term, true);
    }
    public async Task<List<LookupItemDto>> GetShippersLookupAsync(string? term, bool forFilter, CancellationToken ct)
    {
        IQueryable<ShipperSource> query;

        // In filter mode only Merchandise rows are used, and EntityId is never set.
        if (forFilter)
        {
            query = _dbContext.Merchandise.AsNoTracking().Select(m => new ShipperSource
            {
                LegacyId = m.Las_sh_id,
                Name = m.Las_sh_nam,
                Phone = m.Las_sh_cel,
                Address = m.Las_sh_adr,
                EconomicCode = m.Las_sh_codehesab,
                NationalId = m.Las_sh_codemeli,
                IsLegalEntity = m.Las_sh_shekhs,
                PostalCode = m.Las_sh_codeposti,
                IsReal = true
            });
        }
        else
        {
            query = (from m in _dbContext.Merchandise.AsNoTracking()
                     join s in _dbContext.Shippers.AsNoTracking() on m.Las_sh_id equals s.LegacyId into cj
                     from sh in cj.DefaultIfEmpty()
                     select new ShipperSource
                     {
                         // This is a left join, so a Merchandise row without a Shippers row keeps
                         // a null EntityId.
                         EntityId = sh != null ? sh.Id : null,
                         LegacyId = m.Las_sh_id,
                         Name = m.Las_sh_nam,
                         Phone = m.Las_sh_cel,
                         Address = m.Las_sh_adr,
                         EconomicCode = m.Las_sh_codehesab,
                         NationalId = m.Las_sh_codemeli,
                         IsLegalEntity = m.Las_sh_shekhs,
                         PostalCode = m.Las_sh_codeposti,
                         IsReal = true
                     })
                     .Union(
                         _dbContext.Shippers.AsNoTracking().Where(s => s.LegacyId == null).Select(s => new ShipperSource
                         {
                             EntityId = s.Id,
                             LegacyId = null,
                             Name = s.Name,
                             Phone = s.Mobile,
                             Address = s.Address,
                             EconomicCode = s.EconomicCode,
                             NationalId = s.NationalId,
                             IsLegalEntity = s.IsLegalEntity,
                             PostalCode = s.PostalCode,
                             IsReal = true
                         })
                     );
        }

        if (!string.IsNullOrWhiteSpace(term))
        {
            bool isNum = int.TryParse(term, out int lid);
            query = query.Where(x => x.Name.Contains(term)
                                  || x.Phone.Contains(term)
                                  || x.EconomicCode.Contains(term)
                                  || (isNum && x.LegacyId == lid));
        }

        var manifestNames = _dbContext.CargoManifests.AsNoTracking()
            .Where(ma => ma.TemporaryShipperName != null).Select(ma => ma.TemporaryShipperName!).Distinct();
        var manifestCodes = _dbContext.CargoManifests.AsNoTracking()
            .Where(ma => ma.TemporaryShipperEconomicCode != null).Select(ma => ma.TemporaryShipperEconomicCode!).Distinct();
        var manifestPhones = _dbContext.CargoManifests.AsNoTracking()
            .Where(ma => ma.TemporaryShipperPhone != null).Select(ma => ma.TemporaryShipperPhone!).Distinct();

        // The term filters the free-typed names, codes and phones on the substring alone. It does
        // not use the numeric LegacyId match.
        if (!string.IsNullOrWhiteSpace(term))
        {
            manifestNames = manifestNames.Where(x => x.Contains(term));
            manifestCodes = manifestCodes.Where(x => x.Contains(term));
            manifestPhones = manifestPhones.Where(x => x.Contains(term));
        }

        // Rows with a LegacyId come first, then rows are sorted by name. The cap of 100 applies
        // only to these rows; the temporary entries added below are not counted against it.
        var results = (await query.OrderByDescending(x => x.LegacyId != null)
                                  .ThenBy(x => x.Name).Take(100).ToListAsync(ct))
            .Select(m => new LookupItemDto
            {
                Id = (m.LegacyId.HasValue && m.LegacyId.Value < 0) ? m.LegacyId.Value : (m.EntityId ?? m.LegacyId ?? 0),
                Title = m.Name,
                SubTitle = m.LegacyId > 0 ? $"کد: {m.LegacyId}" : (m.EconomicCode ?? m.NationalId),
                ExtraData = JsonSerializer.Serialize(new
                {
                    Phone = m.Phone ?? "",
                    Address = m.Address ?? "",
                    Economic = m.EconomicCode ?? "",
                    National = m.NationalId ?? "",
                    IsLegal = m.IsLegalEntity,
                    PostalCode = m.PostalCode ?? "",
                    IsReal = m.IsReal,
                    IsTemp = m.IsTemp
                })
            }).ToList();

        // Each temporary source counts down from its own starting value, so names, codes and
        // phones get separate id ranges. For example, the first name gets -1000000 and the first
        // code gets -2000000.
        int tempIdNames = -1000000;
        foreach (var t in await manifestNames.ToListAsync(ct))
            if (!results.Any(x => x.Title == t))
                results.Add(new LookupItemDto { Id = tempIdNames--, Title = t, ExtraData = JsonSerializer.Serialize(new { IsReal = false, IsTemp = true }) });

        // Economic codes and phones typed on manifests are added as their own entries, with the
        // raw value used as the title.
        int tempIdCodes = -2000000;
        foreach (var t in await manifestCodes.ToListAsync(ct))
            if (!results.Any(x => x.Title == t))
                results.Add(new LookupItemDto { Id = tempIdCodes--, Title = t, ExtraData = JsonSerializer.Serialize(new { IsReal = false, IsTemp = true }) });

        int tempIdPhones = -3000000;
        foreach (var t in await manifestPhones.ToListAsync(ct))
            if (!results.Any(x => x.Title == t))
                results.Add(new LookupItemDto { Id = tempIdPhones--, Title = t, ExtraData = JsonSerializer.Serialize(new { IsReal = false, IsTemp = true }) });

        return SortLookupResults(results, term, false);
    }
}
