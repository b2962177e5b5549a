/*
 * Builds a flat report of cargo dispatches finalized during the current day, producing one row per
 * non-deleted dispatch item in a legacy-compatible text layout. Dispatches are loaded in one split
 * query with their customer, driver, vehicle and item graphs. A second query maps the items'
 * product ids to legacy ids. Dispatch-level fields are then copied onto each of that dispatch's
 * item rows.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Utils;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoDispatchService : ICargoDispatchService
    {
        public async Task<List<DailyDispatchReportDto>> GetDailyFinalizedReportAsync(CancellationToken ct)
        {
            // The window runs from midnight of TrueAppTime.TehranTime's date to one tick before
            // the next midnight, both ends inclusive, so 23:59:59.9999999 still counts as today.
            var todayStart = TrueAppTime.TehranTime.Date;
            var todayEnd = todayStart.AddDays(1).AddTicks(-1);

            // The query is read-only, so nothing is tracked. AsSplitQuery loads each included
            // collection in its own SQL query instead of one joined result that multiplies rows
            // across collections.
            var query = _dbContext.CargoDispatches.AsNoTracking()
                .Include(x => x.Customer).ThenInclude(c => c.Person)
                .Include(x => x.Driver).ThenInclude(d => d.Person)
                .Include(x => x.Vehicle)
                .Include(x => x.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source).ThenInclude(s => s.Shipper).ThenInclude(sh => sh.Person)
                .AsSplitQuery()
                .Where(x => x.Status == CargoDispatchStatus.Finalized &&
                            x.FinalizedAt >= todayStart &&
                            x.FinalizedAt <= todayEnd);

            // Rows come out in finalization order, oldest first.
            var dispatches = await query.OrderBy(x => x.FinalizedAt).ToListAsync(ct);

            // Items with no cargo item or a product id of 0 are dropped here, so they never reach
            // the product lookup.
            var productIds = dispatches.SelectMany(d => d.Items)
                .Select(i => i.CargoItem?.ProductId ?? 0)
                .Where(id => id > 0).Distinct().ToList();

            // A single round trip maps every collected product Id to its LegacyId.
            var productMappings = await _dbContext.Products
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.LegacyId, ct);

            var result = new List<DailyDispatchReportDto>();

            foreach (var d in dispatches)
            {
                // The date comes from FinalizedAt, or from CreatedAt when FinalizedAt is null.
                var persianDate = (d.FinalizedAt ?? d.CreatedAt).ToPersianDateString();
                var plate = LegacyDataFormatter.ToLegacyPlateFormat(d.Vehicle?.PlateNumber, 10).ToLegacyString();
                var customerName = d.Customer?.Person?.FullName ?? "نامشخص";
                var customerNameTruncated = LegacyDataFormatter.Truncate(customerName, 30).ToLegacyString();
                // A missing customer or person gives code 0.
                var customerCode = d.Customer?.Person?.LegacyId ?? 0;

                foreach (var item in d.Items.Where(x => !x.IsDeleted))
                {
                    // The first non-null wins: source title, then the shipper person's name, then
                    // the temporary shipper name, then placeholder text.
                    var shipperName = item.CargoItem?.CargoReception?.Source?.Title
                                      ?? item.CargoItem?.CargoReception?.Source?.Shipper?.Person?.FullName
                                      ?? item.CargoItem?.CargoReception?.TemporaryShipperName
                                      ?? "نامشخص";

                    var productName = item.CargoItem?.ProductName.ToLegacyString() ?? "نامشخص";
                    // A missing cargo item looks up key 1, and any id not found in the map yields
                    // 1.
                    var productCode = productMappings.GetValueOrDefault(item.CargoItem?.ProductId ?? 1, 1);
                    var sourceBarnamehId = item.CargoItem?.LegacyBarnamehId ?? 0;

                    var kharidNameText = $"از حجره({shipperName})";
                    var kharidNameTruncated = LegacyDataFormatter.Truncate(kharidNameText, 30).ToLegacyString();

                    // This uses the full customer name with the already formatted plate, and the
                    // whole label is then cut to 30 characters.
                    var mizanNameText = $"به ماشين {plate} ({customerName})";
                    var mizanNameTruncated = LegacyDataFormatter.Truncate(mizanNameText, 30).ToLegacyString();

                    // FreightAmount is repeated on every item row of the same dispatch. Quantity
                    // and weight are the requested values.
                    result.Add(new DailyDispatchReportDto
                    {
                        DispatchCode = d.DispatchCode,
                        DateR = persianDate,
                        NoMachin = plate,
                        CustomerCode = customerCode,
                        CustomerName = customerNameTruncated,
                        FreightAmount = d.FreightAmount,
                        KharidName = kharidNameTruncated,
                        MizanName = mizanNameTruncated,
                        ProductCode = productCode,
                        ProductName = productName,
                        Quantity = item.RequestedQuantity,
                        Weight = item.RequestedWeight,
                        UnitPrice = item.Price,
                        SourceBarnamehId = sourceBarnamehId
                    });
                }
            }

            return result;
        }
    }
}
