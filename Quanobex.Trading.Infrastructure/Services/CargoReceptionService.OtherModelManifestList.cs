/*
 * Builds one page of cargo manifest list rows. GetPagedManifestsAsync narrows an untracked
 * manifest query by each filter value that is set, counts the matches, picks the page's ids, then
 * reloads only those manifests with their receptions, sources and driver person. Two side lookups
 * follow: shipper legacy ids whose loading-blacklist invalidation date is still after Tehran time,
 * and the latest grading time per manifest. Each manifest is then flattened into a
 * CargoManifestListDto, with driver and shipper names taken from linked records or from temporary
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Services;
using Quanobex.Trading.Application.Interfaces.Repositories;
using Quanobex.Trading.Core.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Exceptions;
using Dapper;
using MySqlConnector;


namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoReceptionService : ICargoReceptionService
    {
        public async Task<PagedResultDto<CargoManifestListDto>> GetPagedManifestsAsync(CargoManifestFilterDto filter, CancellationToken cancellationToken = default)
        {
            // Newest manifests first by descending Id; this order fixes which ids land on each
            // page.
            var query = db.CargoManifests.AsNoTracking().OrderByDescending(x => x.Id).AsQueryable();

            // A warehouse id of 0 is treated the same as no warehouse filter.
            if (filter.WarehouseId.HasValue && filter.WarehouseId.Value != 0) query = query.Where(x => x.WarehouseId == filter.WarehouseId.Value);
            if (!string.IsNullOrWhiteSpace(filter.ManifestSearch)) 
            {
                var s = filter.ManifestSearch;
                query = query.Where(x => x.ManifestCode.Contains(s) || x.Description.Contains(s) || x.VehiclePlate!.Contains(s));
            }
            // Matches on the driver person's LegacyId; a zero or negative value leaves the filter
            // off, as with the shipper filter below.
            if (filter.DriverSearch.HasValue && filter.DriverSearch.Value > 0) query = query.Where(x => x.Driver != null && x.Driver.Person != null && x.Driver.Person.LegacyId != null && x.Driver.Person.LegacyId == filter.DriverSearch.Value);
            if (filter.ShipperSearch.HasValue && filter.ShipperSearch.Value > 0) query = query.Where(x => x.Receptions.Any(r => r.Source != null && r.Source.LegacyPersonId == filter.ShipperSearch.Value));
            if (filter.IsSettledInLegacy.HasValue) query = query.Where(x => x.IsSettledInLegacy == filter.IsSettledInLegacy.Value);
            // Both date bounds drop the time part, so a ToDate of 10:30 compares CargoDate against
            // midnight at the start of that day.
            if (filter.FromDate.HasValue) query = query.Where(x => x.CargoDate >= filter.FromDate.Value.Date);
            if (filter.ToDate.HasValue) query = query.Where(x => x.CargoDate <= filter.ToDate.Value.Date);
            if (filter.MinFreight.HasValue) query = query.Where(x => x.FreightAmount >= filter.MinFreight.Value);
            if (filter.MaxFreight.HasValue) query = query.Where(x => x.FreightAmount <= filter.MaxFreight.Value);
            if (filter.ContractType.HasValue) query = query.Where(x => x.Receptions.Any(r => r.ContractType == filter.ContractType.Value));

            if (filter.Tags != null && filter.Tags.Count > 0)
            {
                // A manifest passes if any payment's SystemTag, cast to int, is in Tags, or if any
                // reception's source carries one of those tags.
                query = query.Where(x => x.Payments.Any(p => filter.Tags.Contains((int)p.SystemTag!))
                                      || x.Receptions.Any(r => r.Source != null && r.Source.SystemTags.Any(t => filter.Tags.Contains(t.Tag))));
            }

            if (filter.HasDrivers.HasValue)
            {
                // True keeps manifests with any of the three driver fields set; false keeps only
                // those with none of them set.
                if (filter.HasDrivers.Value) query = query.Where(x => x.DriverId != null || x.DefaultDriverId != null || !string.IsNullOrEmpty(x.TemporaryDriverName));
                else query = query.Where(x => x.DriverId == null && x.DefaultDriverId == null && string.IsNullOrEmpty(x.TemporaryDriverName));
            }

            if (!string.IsNullOrWhiteSpace(filter.Description))
            {
                var desc = filter.Description;
                // Description text is searched in payment descriptions, product names and item
                // person names across all receptions.
                query = query.Where(x => x.Payments.Any(p => p.Description.Contains(desc))
                                      || x.Receptions.Any(r => r.Items.Any(i => (i.Product != null && i.Product.Name.Contains(desc)) || i.Person!.FullName.Contains(desc))));
            }

            if (filter.UrgentDriverPayDays.HasValue)
            {
                // Keeps manifests dated on or before today minus N days; with N = 7, only cargo at
                // least a week old remains.
                var targetDate = DocumentProvider.Today.AddDays(-filter.UrgentDriverPayDays.Value);
                query = query.Where(x => x.CargoDate <= targetDate);
            }

            if (!string.IsNullOrEmpty(filter.IsBonurehText))
            {
                // The text is compared with one fixed literal; any other non-empty text filters
                // for receptions where IsBonureh is false.
                bool targetIsBonureh = filter.IsBonurehText == "بنه";
                query = query.Where(x => x.Receptions.Any(r => r.IsBonureh == targetIsBonureh));
            }

            // The count is taken before paging, so TotalCount covers every filtered match.
            var totalCount = await query.CountAsync(cancellationToken);

            // With PageNumber 3 and PageSize 20, the first 40 matches are skipped and the next 20
            // ids are taken.
            var pagedIds = await query.Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .Select(p => p.Id)
                .ToListAsync(cancellationToken);

            // Loading only the page's ids first keeps the Include joins out of the Skip/Take step.
            var fullPageData = await query
                .Where(p => pagedIds.Contains(p.Id))
                .Include(p => p.Receptions).ThenInclude(r => r.Source)
                .Include(p => p.Driver).ThenInclude(d => d!.Person)
                .ToListAsync(cancellationToken);

            // Join walks pagedIds in order, so rows come back in the page's order whatever order
            // the second query returns.
            var sortedData = pagedIds
                .Join(fullPageData, id => id, r => r.Id, (id, r) => r)
                .ToList();

            var validRejectedLegacyIds = new List<int>();
            // Only manifests with exactly one reception that has a SourceId feed the blacklist
            // lookup.
            var sourceIdsToLookup = sortedData.Where(m => m.Receptions.Count == 1 && m.Receptions.First().SourceId.HasValue).Select(m => m.Receptions.First().SourceId!.Value).Distinct().ToList();
            if (sourceIdsToLookup.Count > 0) {
                // A source counts when its invalidation date is set and still later than the
                // current Tehran time; its legacy person id is returned.
                var sourcesRawData = await db.ShipperSources.AsNoTracking().Where(s => sourceIdsToLookup.Contains(s.Id) && s.LoadingBlacklistInvalidationDate != null && s.LoadingBlacklistInvalidationDate > TrueAppTime.TehranTime).Select(s => s.LegacyPersonId!.Value).ToListAsync(cancellationToken);
                validRejectedLegacyIds = sourcesRawData;
            }

            // Groups grading rows for this page's manifests and keeps the latest GradedAt per
            // manifest id.
            var gradingsInfo = await db.DocumentGradings
                .AsNoTracking()
                .Where(g => g.ReferenceType == "CargoManifest" && pagedIds.Contains(g.ReferenceId))
                .GroupBy(g => g.ReferenceId)
                .Select(g => new { ManifestId = g.Key, GradedAt = g.Max(x => x.GradedAt) })
                .ToDictionaryAsync(x => x.ManifestId, x => x.GradedAt, cancellationToken);

            var dtos = sortedData.Select(x => 
            {
                // Distinct contract types become labels; any type other than the three listed gets
                // the default label.
                var contractCodes = x.Receptions.Select(r => r.ContractType).Distinct().Select(c => c switch { ContractType.FeeBasedConsignment => "امانی فی‌دار", ContractType.Consignment => "امانی", ContractType.Purchase => "خرید", _ => "شراکتی" }).ToList();
                string? sourceName = null; int driverLegacyId = 0; string? driverName = null; bool isDriverTemp = false; bool isShipperTemp = false; int shipperLegacyId = 0;
                // Only Peyvand mode takes the shipper from the first reception.
                // Every other mode shows a fixed multi-shipper label with no shipper id.
                if (x.Mode == ReceptionMode.Peyvand)
                {
                    var rec = x.Receptions.FirstOrDefault();
                    // The shipper counts as temporary only when the reception has no SourceId and
                    // a non-blank temporary name.
                    if (rec != null) { sourceName = rec.Source?.Title ?? rec.TemporaryShipperName; shipperLegacyId = rec.Source?.LegacyPersonId ?? 0; isShipperTemp = rec.SourceId == null && !string.IsNullOrWhiteSpace(rec.TemporaryShipperName); }
                }
                else { sourceName = "تفکیکی (چند صاحب بار)"; }
                
                // A linked driver person's name wins; otherwise the manifest's temporary driver
                // name is used.
                driverName = x.Driver?.Person?.FullName ?? x.TemporaryDriverName;
                driverLegacyId = x.Driver?.Person?.LegacyId ?? 0; isDriverTemp = x.DriverId == null && !string.IsNullOrWhiteSpace(x.TemporaryDriverName);
                
                // DriverAllowFreightPayment falls back to true when no driver is linked, and
                // IsGraded is true when any grading row exists for the manifest.
                return new CargoManifestListDto { 
                    Id = x.Id, ManifestCode = x.ManifestCode, 
                    Description = x.Description ?? x.FreightDescription, 
                    IsSettledInLegacy = x.IsSettledInLegacy, DriverPayTransferAmount = x.DriverPayTransferAmount,
                    DriverPayTransferBankAccountId = x.DriverPayTransferBankAccountId, CreatedAt = x.CreatedAt, 
                    CargoDate = x.CargoDate, IsClosed = x.IsClosed, ContractTypes = string.Join("، ", contractCodes), 
                    FreightAmount = x.FreightAmount, DriverLegacyId = driverLegacyId, DriverName = driverName, 
                    IsDriverTemporary = isDriverTemp, DriverAllowFreightPayment = x.Driver?.AllowFreightPayment ?? true,
                    ShipperLegacyId = shipperLegacyId, ShipperName = sourceName, IsShipperTemporary = isShipperTemp,
                    IsGraded = gradingsInfo.ContainsKey(x.Id),
                    GradedAt = gradingsInfo.ContainsKey(x.Id) ? gradingsInfo[x.Id] : (DateTime?)null,
                    HasGradingDocuments = x.GradingDocumentUrls != null && x.GradingDocumentUrls.Any()
                };
            }).ToList();

            return new PagedResultDto<CargoManifestListDto> { Items = dtos, TotalCount = totalCount, ValidRejectedLegacyIds = validRejectedLegacyIds ?? new List<int>() };
        }
    }
}
