/*
 * Lists cargo manifests one page at a time. Filters and sorting are applied to a query over
 * manifests that are not tied to a location transfer and are not canceled. That query yields only
 * the ordered ids. The page's entities and their latest grading times are then loaded separately,
 * and both are turned into list DTOs by ExtractCargoManifestListDtoFromEntity. Two settings shape
 * the result: the freight accounting strategy chooses how freight-status filters are read, and the
 * cargo-date flag chooses the default sort.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoReceptionService : ICargoReceptionService
    {
        /// <summary>
        /// Builds one composable IQueryable, runs it for ids only, pages those ids in memory, and
        /// then fetches the full rows for that page alone.
        /// </summary>
        public async Task<PagedResultDto<CargoManifestListDto>> GetPagedListAsync(CargoManifestFilterDto filter, CancellationToken cancellationToken = default)
        {
            var query = _dbContext.CargoManifests.AsNoTracking().AsQueryable();

            // (LocationTransferId == null || LocationTransferId == 0) && Status != Canceled
            query = query.Where(x => (x.LocationTransferId == null || x.LocationTransferId == 0) && x.Status != CargoReceptionStatus.Canceled);

            // When the setting is unset this falls back to "SimpleShipperFreight". Only
            // "DetailedTransferFreight" and "DetailedOperationalFreight" get their own branches
            // below, and every other value uses the simple branch.
            var freightStrategy = await _settingService.GetValueAsync("CargoReception.FreightAccountingStrategy", "SimpleShipperFreight", cancellationToken);

            // Read only by the default ordering when no SortBy is given.
            bool showCargoDate = await _settingService.GetValueAsync("CargoReception.ShowCargoDate", false, cancellationToken);

            // ManifestCode
            if (!string.IsNullOrWhiteSpace(filter.ManifestCode))
                query = query.Where(x => x.ManifestCode.Replace("-", "").Contains(filter.ManifestCode.Replace("-", "")));

            // Date range
            if (filter.CreatedAtFrom.HasValue) query = query.Where(x => x.CreatedAt >= filter.CreatedAtFrom.Value);
            // Both date bounds are inclusive, and either one may be given alone.
            if (filter.CreatedAtTo.HasValue) query = query.Where(x => x.CreatedAt <= filter.CreatedAtTo.Value);

            // Cargo-date bounds combine with the created-at bounds using AND, so a manifest must
            // satisfy every range supplied.
            if (filter.CargoDateFrom.HasValue) query = query.Where(x => x.CargoDate >= filter.CargoDateFrom.Value);
            if (filter.CargoDateTo.HasValue) query = query.Where(x => x.CargoDate <= filter.CargoDateTo.Value);

            // IDs
            if (filter.DriverId.HasValue) query = query.Where(x => x.DriverId == filter.DriverId);
            // Matches only manifests whose TemporaryDriverName equals the term exactly.
            if (!string.IsNullOrWhiteSpace(filter.DriverNameTerm))
                query = query.Where(x => x.TemporaryDriverName == filter.DriverNameTerm);

            // Navigation EXISTS safe
            if (filter.ShipperId.HasValue)
                query = query.Where(x => x.Receptions.Any(r => r.SourceId == filter.ShipperId.Value));

            // A manifest matches if any of its receptions carries exactly this temporary shipper
            // name.
            if (!string.IsNullOrWhiteSpace(filter.ShipperNameTerm))
                query = query.Where(x => x.Receptions.Any(r => r.TemporaryShipperName == filter.ShipperNameTerm));

            if (filter.ContractTypes != null && filter.ContractTypes.Any())
            {
                // The integer codes are cast to ContractType and materialized into a list, so the
                // query can test membership against each reception's contract type.
                var contractEnums = filter.ContractTypes.Select(c => (ContractType)c).ToList();
                query = query.Where(x => x.Receptions.Any(r => contractEnums.Contains(r.ContractType)));
            }

            // A null IsClosed leaves the query open to both closed and open manifests.
            if (filter.IsClosed.HasValue) query = query.Where(x => x.IsClosed == filter.IsClosed.Value);
            // A manifest counts as graded when at least one CargoItemGrading reaches it through
            // item, then reception, then ManifestId.
            if (filter.IsGraded.HasValue)
            {
                if (filter.IsGraded.Value)
                    query = query.Where(x => _dbContext.CargoItemGradings.Any(g => g.CargoItem.CargoReception.ManifestId == x.Id));
                else
                    query = query.Where(x => !_dbContext.CargoItemGradings.Any(g => g.CargoItem.CargoReception.ManifestId == x.Id));
            }

            // A single grading must fall inside both supplied bounds; two gradings that each meet
            // one bound do not match. An absent bound drops out of the test.
            if (filter.GradedAtFrom.HasValue || filter.GradedAtTo.HasValue)
            {
                query = query.Where(x => _dbContext.CargoItemGradings.Any(g => g.CargoItem.CargoReception.ManifestId == x.Id
                    && (!filter.GradedAtFrom.HasValue || g.CreatedAt >= filter.GradedAtFrom.Value)
                    && (!filter.GradedAtTo.HasValue || g.CreatedAt <= filter.GradedAtTo.Value)));
            }

            // Manifests with a null Description never match a description term.
            if (!string.IsNullOrWhiteSpace(filter.Description))
                query = query.Where(x => x.Description != null && x.Description.Contains(filter.Description));
            
            // Status codes map as follows: 1 is paid, 2 is pending, 3 is no amount and 4 is not
            // required. The rows returned are the union of the selected statuses.
            if (filter.FreightStatuses != null && filter.FreightStatuses.Any())
            {
                bool wantPaid = filter.FreightStatuses.Contains(1);
                bool wantPending = filter.FreightStatuses.Contains(2);
                bool wantNoAmount = filter.FreightStatuses.Contains(3);
                bool wantNotRequired = filter.FreightStatuses.Contains(4);

                // Paid means freight above zero with either nothing to transfer or a bank account
                // set. Pending means a positive transfer amount with no account. Here the first
                // three statuses also require that the driver is not a registered, incoming driver
                // with LegacyId above 0 who allows freight payment. Status 4 is exactly the
                // opposite of that driver test. For example, such a driver with freight 500 only
                // ever matches code 4.
                if (freightStrategy == "DetailedTransferFreight")
                {
                    query = query.Where(x => (
                            (wantPaid && x.FreightAmount > 0 && (x.DriverPayTransferAmount == 0 || x.DriverPayTransferBankAccountId != null)
                                && (x.DriverId == null || x.TemporaryDriverName != null || x.Driver.Person.LegacyId == 0 || !x.Driver.AllowFreightPayment || !x.Driver.IsIncoming))
                            ||
                            (wantPending && x.FreightAmount > 0 && x.DriverPayTransferAmount > 0 && x.DriverPayTransferBankAccountId == null
                                && (x.DriverId == null || x.TemporaryDriverName != null || x.Driver.Person.LegacyId == 0 || !x.Driver.AllowFreightPayment || !x.Driver.IsIncoming))
                            ||
                            (wantNoAmount && x.FreightAmount == 0
                                && (x.DriverId == null || x.TemporaryDriverName != null || x.Driver.Person.LegacyId == 0 || !x.Driver.AllowFreightPayment || !x.Driver.IsIncoming))
                            ||
                            (wantNotRequired && x.DriverId != null && x.TemporaryDriverName == null
                                && x.Driver.Person.LegacyId > 0 && x.Driver.AllowFreightPayment && x.Driver.IsIncoming)
                        ));
                }
                else if (freightStrategy == "DetailedOperationalFreight")
                {
                    // Same paid, pending and no-amount tests without the driver condition. Code 4
                    // alone matches nothing in this branch.
                    query = query.Where(x => (
                            (wantPaid && x.FreightAmount > 0 && (x.DriverPayTransferAmount == 0 || x.DriverPayTransferBankAccountId != null))
                            ||
                            (wantPending && x.FreightAmount > 0 && x.DriverPayTransferAmount > 0 && x.DriverPayTransferBankAccountId == null)
                            ||
                            (wantNoAmount && x.FreightAmount == 0)
                        ));
                }
                else
                {
                    // Only codes 1 and 3 take effect here, so a selection of only 2 and/or 4
                    // returns no rows.
                    query = query.Where(x => (
                            (wantPaid && x.FreightAmount > 0)
                            ||
                            (wantNoAmount && x.FreightAmount == 0)
                        ));
                }
            }

            // Sorting
            if (!string.IsNullOrWhiteSpace(filter.SortBy))
            {
                // SortBy is compared case-insensitively, and any unrecognized key sorts by
                // CreatedAt. For "gradedat" the Max is cast to nullable so that manifests without
                // gradings sort on null. "shippername" uses the first reception's source title,
                // then its temporary name, then an empty string when there are no receptions.
                query = filter.SortBy.ToLower() switch
                {
                    "id" => filter.SortDescending ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id),
                    "gradedat" => filter.SortDescending
                        ? query.OrderByDescending(x => _dbContext.CargoItemGradings
                            .Where(g => g.CargoItem.CargoReception.ManifestId == x.Id)
                            .Max(g => (DateTime?)g.CreatedAt))
                        : query.OrderBy(x => _dbContext.CargoItemGradings
                            .Where(g => g.CargoItem.CargoReception.ManifestId == x.Id)
                            .Max(g => (DateTime?)g.CreatedAt)),
                    "createdat" => filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt),
                    "cargodate" => filter.SortDescending ? query.OrderByDescending(x => x.CargoDate) : query.OrderBy(x => x.CargoDate),
                    "freightamount" => filter.SortDescending ? query.OrderByDescending(x => x.FreightAmount) : query.OrderBy(x => x.FreightAmount),
                    "drivername" => filter.SortDescending ? query.OrderByDescending(x => x.Driver != null ? x.Driver.Person.FullName : x.TemporaryDriverName) : query.OrderBy(x => x.Driver != null ? x.Driver.Person.FullName : x.TemporaryDriverName),
                    "shippername" => filter.SortDescending
                        ? query.OrderByDescending(x => x.Receptions.FirstOrDefault() != null
                            ? (x.Receptions.FirstOrDefault().Source != null
                                ? x.Receptions.FirstOrDefault().Source.Title
                                : x.Receptions.FirstOrDefault().TemporaryShipperName)
                            : "")
                        : query.OrderBy(x => x.Receptions.FirstOrDefault() != null
                            ? (x.Receptions.FirstOrDefault().Source != null
                                ? x.Receptions.FirstOrDefault().Source.Title
                                : x.Receptions.FirstOrDefault().TemporaryShipperName)
                            : ""),
                    _ => filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt)
                };
            }
            else
            {
                // Without SortBy, the newest rows come first, ordered by CargoDate or CreatedAt
                // depending on the setting.
                query = showCargoDate ? query.OrderByDescending(x => x.CargoDate) : query.OrderByDescending(x => x.CreatedAt);
            }

            // All matching ids are loaded, so the total and the page come from the same result
            // set.
            var ids = await query.Select(x => x.Id).ToListAsync(cancellationToken);
            var totalCount = ids.Count;
            // Page is 1-based. For example, Page 3 with PageSize 20 skips 40 ids and takes up to
            // 20.
            var pagedIds = ids.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

            // A page past the end still reports the full TotalCount, and Data keeps the DTO's
            // default.
            if (!pagedIds.Any())
            {
                return new PagedResultDto<CargoManifestListDto>
                {
                    TotalCount = totalCount,
                    Page = filter.Page,
                    PageSize = filter.PageSize
                };
            }

            // Contains gives no ordering, so the rows come back unordered. Driver person and
            // reception sources are included because the DTO mapping reads them.
            var pagedEntities = await _dbContext.CargoManifests
                .AsNoTracking()
                .Include(x => x.Driver).ThenInclude(d => d.Person)
                .Include(x => x.Receptions).ThenInclude(r => r.Source)
                .Where(x => pagedIds.Contains(x.Id))
                .ToListAsync(cancellationToken);
                
            // Holds the latest grading CreatedAt for each manifest on this page. Manifests without
            // gradings get no key, which the mapping reads as not graded.
            var gradingsInfo = await _dbContext.CargoItemGradings
                .Where(g => pagedIds.Contains(g.CargoItem.CargoReception.ManifestId))
                .GroupBy(g => g.CargoItem.CargoReception.ManifestId)
                .Select(g => new { ManifestId = g.Key, GradedAt = g.Max(x => x.CreatedAt) })
                .ToDictionaryAsync(x => x.ManifestId, x => x.GradedAt, cancellationToken);

            // Joining from pagedIds restores the sort order of the id query. An id whose row is
            // missing from pagedEntities is simply dropped.
            var items = pagedIds
                .Join(pagedEntities, id => id, r => r.Id, (id, r) => r)
                .Select(r => ExtractCargoManifestListDtoFromEntity(r, gradingsInfo))
                .ToList();

            return new PagedResultDto<CargoManifestListDto>
            {
                Data = items,
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // Single-shipper modes show the first reception's shipper; the itemized mode shows a
        // multi-shipper label.
        private static CargoManifestListDto ExtractCargoManifestListDtoFromEntity(CargoManifest x, Dictionary<int, DateTime> gradingsInfo)
        {
            // Each distinct contract type becomes one display label. Any value other than the
            // three named types falls through to the last label.
            var contractCodes = x.Receptions.Select(r => r.ContractType).Distinct()
                .Select(c => c switch { ContractType.Consignment => "امانی", ContractType.PricedConsignment => "امانی فی‌دار", ContractType.Purchase => "خرید", _ => "شراکتی" }).ToList();
            // rec stays null in itemized mode, so ShipperLegacyId becomes 0 and IsShipperTemporary
            // becomes false.
            var rec = x.Mode != ReceptionMode.Itemized ? x.Receptions.FirstOrDefault() : null;

            // Missing drivers default to LegacyId 0 and AllowFreightPayment true. Description
            // falls back to FreightDescription. A driver counts as temporary only when there is no
            // DriverId and the temporary name is non-blank.
            return new CargoManifestListDto
            {
                Id = x.Id,
                ManifestCode = x.ManifestCode,
                Description = x.Description ?? x.FreightDescription,
                IsSettledInLegacy = x.IsSettledInLegacy,
                DriverPayTransferAmount = x.DriverPayTransferAmount,
                DriverPayTransferBankAccountId = x.DriverPayTransferBankAccountId,
                CreatedAt = x.CreatedAt,
                CargoDate = x.CargoDate,
                IsClosed = x.IsClosed,
                ContractTypes = string.Join("، ", contractCodes),
                FreightAmount = x.FreightAmount,
                DriverLegacyId = x.Driver?.Person?.LegacyId ?? 0,
                DriverName = x.Driver?.Person?.FullName ?? x.TemporaryDriverName ?? string.Empty,
                IsDriverTemporary = x.DriverId == null && !string.IsNullOrWhiteSpace(x.TemporaryDriverName),
                DriverAllowFreightPayment = x.Driver?.AllowFreightPayment ?? true,
                ShipperLegacyId = rec?.Source?.LegacyPersonId ?? 0,
                ShipperName = x.Mode == ReceptionMode.Itemized ? "تفکیکی (چند صاحب بار)" : rec?.Source?.Title ?? rec?.TemporaryShipperName ?? string.Empty,
                IsShipperTemporary = rec != null && rec.SourceId == null && !string.IsNullOrWhiteSpace(rec.TemporaryShipperName),
                IsGraded = gradingsInfo.ContainsKey(x.Id),
                GradedAt = gradingsInfo.TryGetValue(x.Id, out var gradedAt) ? gradedAt : null,
                HasGradingDocuments = x.GradingDocumentUrls != null && x.GradingDocumentUrls.Any()
            };
        }
    }
}
