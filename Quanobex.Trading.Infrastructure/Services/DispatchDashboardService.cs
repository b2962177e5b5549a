/*
 * Builds the current day's dispatch dashboard: cards for incoming vehicles on the reception side,
 * and cards for today's outgoing dispatches and for transfers leaving the current location.
 * GetDashboardDataAsync gathers its data up front in a few queries: today's manifests, each
 * incoming driver's last finalized manifest from before today, and every grading for the relevant
 * sources and products. All matching then happens in memory. A local lookup gives each cargo item
 * its own newest grading, or else the newest grading of the same source and product from a load
 * dated no later than its own. Registered-driver cards come first, then temporary-name cards, and
 * both lists are sorted before return.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Dashboards.DispatchDashboard;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;


/// <summary>
/// Read-only service: every query uses AsNoTracking and nothing is written back, so the loaded
/// entities serve only to build the returned DTOs.
/// </summary>
public class DispatchDashboardService(TradingDbContext dbContext, IDateTime dateTime, ITradingLocationResolver locationResolver) : IDispatchDashboardService
{

    /// <summary>
    /// Finalized counts as completed for totals, allocations and last-load footers.
    /// </summary>
    private bool IsFinalized(CargoManifest m) => m.Status == CargoReceptionStatus.Finalized;



    /// <summary>
    /// Returns both dashboard lists for the day given by the injected clock. The optional minGrade
    /// and maxGrade bounds act only on unallocated reception items. Allocated rows and dispatch or
    /// transfer rows are never filtered.
    /// </summary>
    public async Task<DispatchDashboardResultDto> GetDashboardDataAsync(decimal? minGrade = null, decimal? maxGrade = null, CancellationToken ct = default)
    {

        // The resolved location only restricts which transfers are shown. Manifests, drivers and
        // dispatches below are not filtered by location.
        var locationId = await locationResolver.ResolveCurrentLocationIdAsync(ct);

        // Midnight of the current day as reported by the injected clock, so every today-window
        // below follows that clock.
        var todayStart = dateTime.Now.Date;

        // Last tick of the same day, so the inclusive <= comparisons cover the whole day. If now
        // is 14:30, the window runs from 00:00:00 to 23:59:59.9999999 of that date.
        var todayEnd = todayStart.AddDays(1).AddTicks(-1);

        // Person is included because each card's DriverName reads driver.Person.FullName.
        var incomingDrivers = await dbContext.Drivers.AsNoTracking()

            .Include(d => d.Person)

            .Where(d => d.IsIncoming)

            .ToListAsync(ct);

        // These ids go into a Contains filter, which EF Core translates into an SQL IN test.
        var incomingDriverIds = incomingDrivers.Select(d => d.Id).ToList();



        // The product flagged IsPosDefault is the only product whose items are listed on reception
        // cards, and the one used to grade shippers on unloading cards.
        var defaultProduct = await dbContext.Products.AsNoTracking()

            .FirstOrDefaultAsync(p => p.IsPosDefault, ct);

        // With no flagged product the id is 0, so the reception item lists then match only items
        // whose ProductId is 0.
        int defaultProductId = defaultProduct?.Id ?? 0;



        // Covers every driver's non-canceled manifests created today, including ones with no
        // DriverId, which later become temporary-name cards. The includes load sources, items and
        // products, which the card building reads. AsSplitQuery loads the two collection paths in
        // separate SQL queries rather than one joined row set.
        var incomingManifestsToday = await dbContext.CargoManifests.AsNoTracking()

            .Include(m => m.Driver).ThenInclude(d => d.Person)

            .Include(m => m.Receptions).ThenInclude(r => r.Source)

            .Include(m => m.Receptions).ThenInclude(r => r.Items).ThenInclude(i => i.Product)

            .Where(m => m.CreatedAt >= todayStart && m.CreatedAt <= todayEnd && m.Status != CargoReceptionStatus.Canceled)

            .AsSplitQuery()

            .ToListAsync(ct);



        // Finds each incoming driver's most recent manifest before today, taking the highest Id as
        // the latest. These feed the footer of cards whose driver has no manifest today. Only
        // finalized manifests count as the latest, since only they fill a footer.
        var lastManifestIds = await dbContext.CargoManifests.AsNoTracking()

            .Where(m => m.CreatedAt < todayStart && m.Status == CargoReceptionStatus.Finalized && m.DriverId != null && incomingDriverIds.Contains(m.DriverId.Value))

            .GroupBy(m => m.DriverId)

            .Select(g => g.Max(m => m.Id))

            .ToListAsync(ct);



        // Loads the full graph for the ids found above. Two queries are used because the grouped
        // Max query returns only ids.
        var lastManifestsWithData = await dbContext.CargoManifests.AsNoTracking()

            .Include(m => m.Driver).ThenInclude(d => d.Person)

            .Include(m => m.Receptions).ThenInclude(r => r.Source)

            .Include(m => m.Receptions).ThenInclude(r => r.Items).ThenInclude(i => i.Product)

            .Where(m => lastManifestIds.Contains(m.Id))

            .AsSplitQuery()

            .ToListAsync(ct);



        // Today's manifests plus the earlier last loads together decide which sources and products
        // need gradings.
        var allRelevantManifests = incomingManifestsToday.Concat(lastManifestsWithData).ToList();

        // Distinct product ids of every item in those manifests.
        var allRelevantProductIds = allRelevantManifests.SelectMany(m => m.Receptions).SelectMany(r => r.Items).Select(i => i.ProductId).Distinct().ToList();

        // Receptions with no SourceId are skipped, because gradings are matched only by a known
        // source.
        var allRelevantSourceIds = allRelevantManifests.SelectMany(m => m.Receptions).Where(r => r.SourceId.HasValue).Select(r => r.SourceId.Value).Distinct().ToList();

        // Today's dispatches and transfers may carry items of older loads than those above, so
        // their sources and products are graded too.
        var movedItems = await dbContext.CargoItems.AsNoTracking()
            .Where(ci => dbContext.CargoDispatchItems.Any(di => di.CargoItemId == ci.Id && di.CargoDispatch.CreatedAt >= todayStart && di.CargoDispatch.CreatedAt <= todayEnd)
                         || dbContext.LocationTransferItems.Any(ti => ti.CargoItemId == ci.Id && ti.Transfer.CreatedAt >= todayStart && ti.Transfer.CreatedAt <= todayEnd))
            .Select(ci => new { ci.ProductId, ci.CargoReception.SourceId })
            .ToListAsync(ct);
        // Ids from moved items are appended without de-duplication. The lists only feed Contains
        // filters, where repeats change nothing.
        allRelevantProductIds.AddRange(movedItems.Select(i => i.ProductId));
        allRelevantSourceIds.AddRange(movedItems.Where(i => i.SourceId.HasValue).Select(i => i.SourceId!.Value));



        // The default product is always added, because unloading cards grade each shipper by the
        // default product even when no loaded item carries it.
        if (!allRelevantProductIds.Contains(defaultProductId))

            allRelevantProductIds.Add(defaultProductId);



        // Loads every grading, not just the newest, for items whose product is in the product list
        // and whose reception source is in the source list. The two filters are independent, so
        // gradings for source–product pairs that never occur together can also be loaded. Manifest
        // is included for the date ordering below.
        var allLatestGradings = await dbContext.CargoItemGradings.AsNoTracking()

            .Include(g => g.Details).ThenInclude(d => d.Parameter)

            .Include(g => g.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest)

            .Where(g => allRelevantProductIds.Contains(g.CargoItem.ProductId) && g.CargoItem.CargoReception.SourceId.HasValue && allRelevantSourceIds.Contains(g.CargoItem.CargoReception.SourceId.Value))

            .ToListAsync(ct);



        // One grading per cargo item, the one with the highest Id. If item 7 has gradings 40 and
        // 52, grading 52 is kept.
        var exactGradingsDict = allLatestGradings.GroupBy(g => g.CargoItemId).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).First());

        // Key is source id and product id joined by an underscore, so source 3 with product 12
        // gives "3_12". The query above already requires a SourceId, so the source part is never
        // empty. Each list is ordered newest load first, using the manifest's CargoDate or else
        // its CreatedAt.
        var historyGradingsGrouped = allLatestGradings.GroupBy(g => $"{g.CargoItem.CargoReception.SourceId}_{g.CargoItem.ProductId}")

                                                      .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CargoItem.CargoReception.Manifest.CargoDate ?? x.CargoItem.CargoReception.Manifest.CreatedAt).ToList());



        // Picks a grading in two steps. An item that has its own grading gets its newest one,
        // whatever its date. Otherwise it takes the first entry in the source–product history
        // dated on or before targetDate. With history loads on the 9th, 5th and 1st and a target
        // of the 6th, the 5th is chosen. Returns null when there is no source, no history, or only
        // later loads.
        Func<int?, int, int?, DateTime, CargoItemGrading?> getBestGrading = (cargoItemId, productId, sourceId, targetDate) => {

            if (cargoItemId.HasValue && exactGradingsDict.TryGetValue(cargoItemId.Value, out var exact)) return exact;

            if (sourceId.HasValue && historyGradingsGrouped.TryGetValue($"{sourceId.Value}_{productId}", out var group))

                return group.FirstOrDefault(x => (x.CargoItem.CargoReception.Manifest.CargoDate ?? x.CargoItem.CargoReception.Manifest.CreatedAt) <= targetDate);

            return null;

        };



        // Only items of today's finalized manifests can show allocated rows, so allocations are
        // fetched just for them.
        var todayCargoItemIds = incomingManifestsToday.Where(IsFinalized).SelectMany(m => m.Receptions).SelectMany(r => r.Items).Select(i => i.Id).ToList();



        // Fetches non-canceled dispatch lines for those items from dispatches of any date,
        // projected in SQL. The customer label prefers Alias, then the person's full name, then
        // the fixed placeholder literal.
        var todayAllocations = await dbContext.CargoDispatchItems.AsNoTracking()

            .Include(di => di.CargoDispatch).ThenInclude(cd => cd.Customer).ThenInclude(c => c.Person)

            .Where(di => todayCargoItemIds.Contains(di.CargoItemId) && di.CargoDispatch.Status != CargoDispatchStatus.Canceled)

            .Select(di => new

            {

                di.CargoItemId,

                CustomerAlias = di.CargoDispatch.Customer != null ? (!string.IsNullOrEmpty(di.CargoDispatch.Customer.Alias) ? di.CargoDispatch.Customer.Alias : (di.CargoDispatch.Customer.Person != null ? di.CargoDispatch.Customer.Person.FullName : "نامشخص")) : "نامشخص",

                di.RequestedQuantity,

                di.RequestedWeight

            })

            .ToListAsync(ct);



        // Loads every customer–shipper link, unfiltered, to label reception rows with the customer
        // tied to their shipper source.
        var customerShippers = await dbContext.CustomerShippers.AsNoTracking()

            .Include(cs => cs.Customer).ThenInclude(c => c.Person)

            .ToListAsync(ct);

        // Maps a shipper source id to one customer label. When several customers share a source,
        // the first row of the group as returned wins, and no ordering is applied.
        var customerAliasMap = customerShippers.GroupBy(cs => cs.ShipperSourceId).ToDictionary(g => g.Key, g =>

        {

            var first = g.FirstOrDefault();

            if (first == null) return null;

            // Alias wins when non-empty; otherwise the person's full name is used. The value can
            // be null when the customer or person is absent.
            return string.IsNullOrEmpty(first.Customer?.Alias) ? first.Customer?.Person?.FullName : first.Customer.Alias;

        });



        // Reception cards for registered drivers are added here first; temporary-name cards
        // follow.
        var vehicleCards = new List<ReceptionVehicleCardDto>();



        // Each incoming driver is considered. Whether a card is kept is decided after its status
        // and footer are set.
        foreach (var driver in incomingDrivers)

        {

            // Highest Id is treated as the latest manifest and alone decides the card status.
            // Every manifest of the driver's day still counts toward the footer and items when
            // that status is Registered.
            var driverManifests = incomingManifestsToday.Where(m => m.DriverId == driver.Id).OrderByDescending(m => m.Id).ToList();

            var driverManifest = driverManifests.FirstOrDefault();

            // Muted when PredictionIgnoreUntil falls on or after today's midnight. A value of
            // today 00:00 mutes the card, while any time yesterday does not.
            var card = new ReceptionVehicleCardDto { DriverId = driver.Id, DriverName = driver.Person.FullName, IsMuted = driver.PredictionIgnoreUntil >= todayStart };



            // No manifest today: the card is NotArrived, and its footer shows the driver's last
            // finalized load from before today.
            if (driverManifest == null)

            {

                card.Status = ReceptionVehicleStatus.NotArrived;

                // lastManifestsWithData holds at most one manifest per driver, the highest-Id
                // finalized one before today.
                var lastManifest = lastManifestsWithData.Where(m => m.DriverId == driver.Id && IsFinalized(m)).ToList();

                card.FooterSummaries = GetProductSummaries(lastManifest);

            }

            else if (driverManifest.Status == CargoReceptionStatus.Draft)

            {

                // Draft latest manifest: the card shows one placeholder row per shipper instead of
                // real items, graded by that shipper's history for the default product.
                card.Status = ReceptionVehicleStatus.Unloading;

                // The key pairs SourceId with a display name, so receptions without a source split
                // by temporary shipper name, and those with neither fall under the placeholder
                // literal.
                var shipperGroups = driverManifest.Receptions.GroupBy(r => new { r.SourceId, Name = r.Source?.Title ?? r.TemporaryShipperName ?? "نامشخص" });

                foreach (var g in shipperGroups)

                {

                    var sourceId = g.Key.SourceId;

                    var shipperName = g.Key.Name;

                    var customerAlias = sourceId.HasValue ? customerAliasMap.GetValueOrDefault(sourceId.Value) : null;



                    // A null item id skips the exact lookup, so only history gradings dated on or
                    // before this manifest's cargo date can match.
                    var grading = getBestGrading(null, defaultProductId, sourceId, driverManifest.CargoDate ?? driverManifest.CreatedAt);

                    // A missing grading counts as score 0. With minGrade 1 an ungraded shipper is
                    // hidden, while with only maxGrade set it passes.
                    if ((!minGrade.HasValue || (grading?.Score ?? 0) >= minGrade.Value) && (!maxGrade.HasValue || (grading?.Score ?? 0) <= maxGrade.Value))

                    {

                        // Zero id and amounts mark this as a per-shipper placeholder rather than a
                        // real cargo item.
                        card.UnallocatedItems.Add(new ReceptionVehicleItemDto

                        {

                            CargoItemId = 0,

                            SourceName = shipperName,

                            InitialQuantity = 0,

                            InitialWeight = 0,

                            CurrentQuantity = 0,

                            CurrentWeight = 0,

                            GradingScore = grading?.Score,

                            CalculatedScore = grading?.CalculatedScore,

                            GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)),

                            CustomerAlias = customerAlias

                        });



                    }

                }



                // The footer still shows the last load from before today, even if the driver
                // already finalized a manifest earlier today.
                var lastManifestDraft = lastManifestsWithData.Where(m => m.DriverId == driver.Id && IsFinalized(m)).ToList();

                card.FooterSummaries = GetProductSummaries(lastManifestDraft);

            }

            else

            {

                // Any latest status other than Draft lands here, since canceled manifests were
                // excluded by the query.
                card.Status = ReceptionVehicleStatus.Registered;

                // Footer totals cover all of today's finalized manifests for this driver, not just
                // the latest one.
                card.FooterSummaries = GetProductSummaries(driverManifests.Where(IsFinalized));



                // Items come from every finalized manifest of the day, and only default-product
                // items are listed below.
                var allReceptionItems = driverManifests.Where(IsFinalized).SelectMany(m => m.Receptions).SelectMany(r => r.Items);

                var items = allReceptionItems.Where(i => i.ProductId == defaultProductId).ToList();

                foreach (var item in items)

                {

                    // An item's own grading wins. Otherwise the source history is used, cut off at
                    // the date of this item's manifest.
                    var grading = getBestGrading(item.Id, defaultProductId, item.CargoReception.SourceId, item.CargoReception.Manifest.CargoDate ?? item.CargoReception.Manifest.CreatedAt);

                    string sourceName = item.CargoReception.Source?.Title ?? item.CargoReception.TemporaryShipperName ?? "نامشخص";

                    int? itemSourceId = item.CargoReception.SourceId;

                    var customerAlias = itemSourceId.HasValue ? customerAliasMap.GetValueOrDefault(itemSourceId.Value) : null;



                    // The unallocated row appears only while some quantity or weight remains, and
                    // then shows the remaining amounts.
                    if (item.RemainQuantity > 0 || item.RemainWeight > 0)

                    {

                        bool passFilter = true;

                        if (minGrade.HasValue && (grading?.Score ?? 0) < minGrade.Value) passFilter = false;

                        if (maxGrade.HasValue && (grading?.Score ?? 0) > maxGrade.Value) passFilter = false;



                        if (passFilter)

                        {

                            card.UnallocatedItems.Add(new ReceptionVehicleItemDto

                            {

                                CargoItemId = item.Id,

                                SourceName = sourceName,

                                InitialQuantity = item.Quantity,

                                InitialWeight = item.Weight,

                                CurrentQuantity = item.RemainQuantity,

                                CurrentWeight = item.RemainWeight,

                                GradingScore = grading?.Score,

                                CalculatedScore = grading?.CalculatedScore,

                                GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)),

                                CustomerAlias = customerAlias

                            });

                        }

                    }



                    // Allocated rows ignore the grade filter, with one row per dispatch line. An
                    // item with RemainQuantity 6 and one dispatch requesting 4 shows 6 in the
                    // unallocated list and 4 in the allocated list.
                    var allocations = todayAllocations.Where(d => d.CargoItemId == item.Id).ToList();

                    foreach (var alloc in allocations)

                    {

                        card.AllocatedItems.Add(new ReceptionVehicleItemDto

                        {

                            CargoItemId = item.Id,

                            SourceName = sourceName,

                            InitialQuantity = item.Quantity,

                            InitialWeight = item.Weight,

                            CurrentQuantity = alloc.RequestedQuantity,

                            CurrentWeight = alloc.RequestedWeight,

                            GradingScore = grading?.Score,

                            CalculatedScore = grading?.CalculatedScore,

                            GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)),

                            CustomerAlias = alloc.CustomerAlias

                        });

                    }

                }

            }



            // NotArrived cards are dropped when the driver has no earlier finalized load to
            // summarize. Cards with any other status are always kept, even with no rows.
            if (card.Status != ReceptionVehicleStatus.NotArrived || card.FooterSummaries.Any())

                vehicleCards.Add(card);

        }



        // Manifests with no driver but a temporary name, grouped by exact name, so differently
        // written names give separate cards. These cards get no previous-day footer.
        var orphanDrivers = incomingManifestsToday.Where(m => m.DriverId == null && !string.IsNullOrEmpty(m.TemporaryDriverName)).GroupBy(m => m.TemporaryDriverName);

        foreach (var group in orphanDrivers)

        {

            // As with registered drivers, the highest-Id manifest sets the card status.
            var driverManifest = group.OrderByDescending(m => m.Id).First();

            var allManifests = group.ToList();

            // The literal suffix marks the name as temporary. These cards are never muted and have
            // no DriverId.
            var card = new ReceptionVehicleCardDto { DriverId = null, DriverName = $"{group.Key} (موقت)", IsMuted = false };



            // Draft handling matches the registered-driver branch, except that no footer is
            // assigned.
            if (driverManifest.Status == CargoReceptionStatus.Draft)

            {

                card.Status = ReceptionVehicleStatus.Unloading;

                var shipperGroups = driverManifest.Receptions.GroupBy(r => new { r.SourceId, Name = r.Source?.Title ?? r.TemporaryShipperName ?? "نامشخص" });

                foreach (var sg in shipperGroups)

                {

                    var sourceId = sg.Key.SourceId;

                    var shipperName = sg.Key.Name;

                    var customerAlias = sourceId.HasValue ? customerAliasMap.GetValueOrDefault(sourceId.Value) : null;



                    // The lookup mirrors the registered Draft branch: history only, cut off at the
                    // latest manifest's cargo date.
                    var grading = getBestGrading(null, defaultProductId, sourceId, driverManifest.CargoDate ?? driverManifest.CreatedAt);

                    bool passFilter = true;

                    if (minGrade.HasValue && (grading?.Score ?? 0) < minGrade.Value) passFilter = false;

                    if (maxGrade.HasValue && (grading?.Score ?? 0) > maxGrade.Value) passFilter = false;



                    if (passFilter)

                    {

                        card.UnallocatedItems.Add(new ReceptionVehicleItemDto

                        {

                            CargoItemId = 0,

                            SourceName = shipperName,

                            InitialQuantity = 0,

                            InitialWeight = 0,

                            CurrentQuantity = 0,

                            CurrentWeight = 0,

                            GradingScore = grading?.Score,

                            CalculatedScore = grading?.CalculatedScore,

                            GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)),

                            CustomerAlias = customerAlias

                        });

                    }

                }

            }

            else

            {

                // Same item listing as the registered Registered branch, over all of this name's
                // manifests of the day.
                card.Status = ReceptionVehicleStatus.Registered;

                card.FooterSummaries = GetProductSummaries(allManifests.Where(IsFinalized));



                var allReceptionItems = allManifests.Where(IsFinalized).SelectMany(m => m.Receptions).SelectMany(r => r.Items);

                var items = allReceptionItems.Where(i => i.ProductId == defaultProductId).ToList();

                foreach (var item in items)

                {

                    // Grading follows the same rules as for registered drivers' items.
                    var grading = getBestGrading(item.Id, defaultProductId, item.CargoReception.SourceId, item.CargoReception.Manifest.CargoDate ?? item.CargoReception.Manifest.CreatedAt);

                    string sourceName = item.CargoReception.Source?.Title ?? item.CargoReception.TemporaryShipperName ?? "نامشخص";

                    int? itemSourceId = item.CargoReception.SourceId;

                    var customerAlias = itemSourceId.HasValue ? customerAliasMap.GetValueOrDefault(itemSourceId.Value) : null;



                    if (item.RemainQuantity > 0 || item.RemainWeight > 0)

                    {

                        bool passFilter = true;

                        if (minGrade.HasValue && (grading?.Score ?? 0) < minGrade.Value) passFilter = false;

                        if (maxGrade.HasValue && (grading?.Score ?? 0) > maxGrade.Value) passFilter = false;



                        if (passFilter)

                        {

                            card.UnallocatedItems.Add(new ReceptionVehicleItemDto

                            {

                                CargoItemId = item.Id,

                                SourceName = sourceName,

                                InitialQuantity = item.Quantity,

                                InitialWeight = item.Weight,

                                CurrentQuantity = item.RemainQuantity,

                                CurrentWeight = item.RemainWeight,

                                GradingScore = grading?.Score,

                                CalculatedScore = grading?.CalculatedScore,

                                GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)),

                                CustomerAlias = customerAlias

                            });

                        }

                    }



                    // Allocations are looked up by item id, so temporary-name items also show
                    // their non-canceled dispatch lines.
                    var allocations = todayAllocations.Where(d => d.CargoItemId == item.Id).ToList();

                    foreach (var alloc in allocations)

                    {

                        card.AllocatedItems.Add(new ReceptionVehicleItemDto

                        {

                            CargoItemId = item.Id,

                            SourceName = sourceName,

                            InitialQuantity = item.Quantity,

                            InitialWeight = item.Weight,

                            CurrentQuantity = alloc.RequestedQuantity,

                            CurrentWeight = alloc.RequestedWeight,

                            GradingScore = grading?.Score,

                            CalculatedScore = grading?.CalculatedScore,

                            GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)),

                            CustomerAlias = alloc.CustomerAlias

                        });

                    }

                }

            }



            // Temporary-name cards are always added, unlike registered NotArrived cards.
            vehicleCards.Add(card);

        }



        // Unmuted cards come first, since false sorts before true, then higher status enum values,
        // then driver name.
        vehicleCards = vehicleCards.OrderBy(c => c.IsMuted).ThenByDescending(c => c.Status).ThenBy(c => c.DriverName).ToList();



        // Today's non-canceled dispatches for every customer, with each line's item, product,
        // source and manifest included for naming and grading.
        var dispatchDataQuery = await dbContext.CargoDispatches.AsNoTracking()

            .Include(d => d.Customer).ThenInclude(c => c.Person)

            .Include(d => d.VehicleType)

            .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.Product)

            .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source)

            .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest)

            .Where(d => d.CreatedAt >= todayStart && d.CreatedAt <= todayEnd && d.Status != CargoDispatchStatus.Canceled)

            .AsSplitQuery()

            .ToListAsync(ct);



        var dispatchVehicles = new List<DispatchVehicleCardDto>();



        foreach (var dispatch in dispatchDataQuery)

        {

            // Finalized maps to Sent, Loading to Loading, and every other non-canceled
            // status to Draft.
            var status = dispatch.Status == CargoDispatchStatus.Finalized ? DispatchVehicleStatus.Sent :

                         (dispatch.Status == CargoDispatchStatus.Loading ? DispatchVehicleStatus.Loading : DispatchVehicleStatus.Draft);



            // Customer label: the placeholder literal when there is no customer, otherwise Alias,
            // or else the person's name, or else the placeholder.
            var card = new DispatchVehicleCardDto

            {

                Id = dispatch.Id,

                CustomerAlias = dispatch.Customer == null ? "نامشخص" : (string.IsNullOrEmpty(dispatch.Customer.Alias) ? dispatch.Customer.Person?.FullName ?? "نامشخص" : dispatch.Customer.Alias),

                VehicleTypeName = dispatch.VehicleType?.Title ?? "نامشخص",

                VehicleCapacity = dispatch.VehicleType?.Capacity ?? 0,

                Status = status,

                IsTransfer = false

            };



            foreach (var item in dispatch.Items)

            {

                // The load date used for the history lookup. When the item or manifest is missing
                // it falls back to today's midnight.
                var date = item.CargoItem?.CargoReception?.Manifest?.CargoDate ?? item.CargoItem?.CargoReception?.Manifest?.CreatedAt ?? todayStart;

                // A missing CargoItem gives product id 0, so only the exact-item lookup can still
                // match.
                var grading = getBestGrading(item.CargoItemId, item.CargoItem?.ProductId ?? 0, item.CargoItem?.CargoReception?.SourceId, date);

                card.Items.Add(new DispatchVehicleItemDto

                {

                    CargoItemId = item.CargoItemId,

                    SourceName = item.CargoItem?.CargoReception?.Source?.Title ?? item.CargoItem?.CargoReception?.TemporaryShipperName ?? "نامشخص",

                    ProductName = item.CargoItem?.Product?.Name ?? "نامشخص",

                    Quantity = item.RequestedQuantity,

                    Weight = item.RequestedWeight,

                    GradingScore = grading?.Score,

                    CalculatedScore = grading?.CalculatedScore,

                    GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title))

                });

            }

            // Totals sum the requested amounts of the dispatch lines.
            card.TotalQuantity = card.Items.Sum(i => i.Quantity);

            card.TotalWeight = card.Items.Sum(i => i.Weight);

            // Lines are grouped by product name, so items with no product fall under the one
            // placeholder group.
            card.ProductSummaries = card.Items.GroupBy(i => i.ProductName).Select(g => new ProductSummaryDto { ProductName = g.Key, TotalQuantity = g.Sum(i => i.Quantity), TotalWeight = g.Sum(i => i.Weight) }).ToList();



            dispatchVehicles.Add(card);

        }



        // Transfers leaving the current location that were created today, excluding canceled and
        // received ones.
        var transfersDataQuery = await dbContext.LocationTransfers.AsNoTracking()

            .Include(t => t.VehicleType)

            .Include(t => t.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.Product)

            .Include(t => t.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source)

            .Include(t => t.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest)

            .Where(t => t.SourceLocationId == locationId && t.CreatedAt >= todayStart && t.CreatedAt <= todayEnd && t.Status != LocationTransferStatus.Canceled && t.Status != LocationTransferStatus.Received)

            .AsSplitQuery()

            .ToListAsync(ct);



        foreach (var transfer in transfersDataQuery)

        {

            // Transfers have no Loading stage. Sent maps to Sent, and any other remaining status
            // maps to Draft.
            var status = transfer.Status == LocationTransferStatus.Sent ? DispatchVehicleStatus.Sent : DispatchVehicleStatus.Draft;



            // An empty CustomerAlias makes transfers sort ahead of named dispatches that share a
            // status.
            var card = new DispatchVehicleCardDto

            {

                Id = transfer.Id,

                CustomerAlias = "",

                DestinationLocationId = transfer.DestinationLocationId,

                VehicleTypeName = transfer.VehicleType?.Title ?? "نامشخص",

                VehicleCapacity = transfer.VehicleType?.Capacity ?? 0,

                Status = status,

                IsTransfer = true

            };



            foreach (var item in transfer.Items)

            {

                var date = item.CargoItem?.CargoReception?.Manifest?.CargoDate ?? item.CargoItem?.CargoReception?.Manifest?.CreatedAt ?? todayStart;

                // Grading for transfer lines follows the same rules as for dispatch lines.
                var grading = getBestGrading(item.CargoItemId, item.CargoItem?.ProductId ?? 0, item.CargoItem?.CargoReception?.SourceId, date);

                // Transfer rows use the sent amounts, where dispatch rows use the requested ones.
                card.Items.Add(new DispatchVehicleItemDto

                {

                    CargoItemId = item.CargoItemId,

                    SourceName = item.CargoItem?.CargoReception?.Source?.Title ?? item.CargoItem?.CargoReception?.TemporaryShipperName ?? "نامشخص",

                    ProductName = item.CargoItem?.Product?.Name ?? "نامشخص",

                    Quantity = item.SentQuantity,

                    Weight = item.SentWeight,

                    GradingScore = grading?.Score,

                    CalculatedScore = grading?.CalculatedScore,

                    GradingParameters = grading == null || !grading.Details.Any(d => d.Value < 0) ? null : string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title))

                });

            }

            // Totals and product summaries are built the same way as for dispatch cards.
            card.TotalQuantity = card.Items.Sum(i => i.Quantity);

            card.TotalWeight = card.Items.Sum(i => i.Weight);

            card.ProductSummaries = card.Items.GroupBy(i => i.ProductName).Select(g => new ProductSummaryDto { ProductName = g.Key, TotalQuantity = g.Sum(i => i.Quantity), TotalWeight = g.Sum(i => i.Weight) }).ToList();



            dispatchVehicles.Add(card);

        }



        // Ascending status enum value, then customer label, for dispatches and transfers together.
        dispatchVehicles = dispatchVehicles.OrderBy(c => c.Status).ThenBy(c => c.CustomerAlias).ToList();



        return new DispatchDashboardResultDto

        {

            ReceptionVehicles = vehicleCards,

            DispatchVehicles = dispatchVehicles

        };

    }



    /// <summary>
    /// Sums quantity and weight per ProductName of each item across all receptions of the given
    /// manifests. An empty input gives an empty list, which is how NotArrived cards without a
    /// previous load get dropped.
    /// </summary>
    private static List<ProductSummaryDto> GetProductSummaries(IEnumerable<CargoManifest> manifests) =>

        manifests.SelectMany(m => m.Receptions).SelectMany(r => r.Items)

        .GroupBy(i => i.ProductName).Select(g => new ProductSummaryDto

        {

            ProductName = g.Key,

            TotalQuantity = g.Sum(i => i.Quantity),

            TotalWeight = g.Sum(i => i.Weight)

        }).ToList();

}
