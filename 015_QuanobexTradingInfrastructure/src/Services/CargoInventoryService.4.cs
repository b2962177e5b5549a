using Dapper;
using Quanobex.Shared.Kernel.Constants;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Common;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Interfaces;
using Quanobex.Trading.Infrastructure.Ef;
using Quanobex.Trading.Infrastructure.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services
{
    /// <summary>
    /// Provides cargo inventory management services with support for add, update, remove, and consumption operations.
    /// </summary>
    public partial class CargoInventoryService : ICargoInventoryService
    {
        /// <summary>
        /// Retrieves cargo consumption history based on specified filter criteria.
        /// </summary>
        /// <remarks>Only Sales and Dispatch records are returned, and records belonging to the
        /// completed/settlement person are excluded.</remarks>
        /// <param name="filter">An object containing filter parameters used to narrow down the cargo consumption records returned.</param>
        /// <param name="ct">A cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a response object with the
        /// filtered cargo consumption history and its total count.</returns>
        public async Task<CargoConsumptionResponseDto> GetConsumptionHistoryAsync(
            CargoConsumptionFilterDto filter, CancellationToken ct = default)
        {
            // Settings are read on every call, so a changed settlement code takes effect without
            // restarting.
            var codes = await new SystemSettingRepository(_connectionString)
                            .GetLegacySystemCodesAsync();
            // The settlement person's code is resolved to a legacy integer id because entries
            // carry CustomerLegacyId; the filter below compares against that id.
            int completedPersonLegacyId = LegacyCodeResolver.ResolveLegacyId(
                codes.CompletedPersonCode, _logger, "GetConsumptionHistoryAsync.CompletedPersonCode");

            // The full history is loaded first and filtered in memory, so the settlement exclusion
            // and type filter run after the query, not in SQL.
            List<CargoConsumptionDto> items =
                await GetDispatchHistoryAsync(filter, ct);

            // Keep only Sales/Dispatch entries that don't belong to the completed/settlement person.
            // That session is accounting-only — shown via "مرکز خلاصه حسابات", not in
            // consumption history or by-product quantity, even if UI hid it from the list.
            items = items
                .Where(x =>
                    (x.Type == "Sales" ||
                     x.Type == "Dispatch") &&
                    x.CustomerLegacyId != completedPersonLegacyId)
                .ToList();

            // TotalCount is the count after filtering, so it always equals Items.Count; any paging
            // applied inside GetDispatchHistoryAsync is not reflected as a larger total.
            return new CargoConsumptionResponseDto
            {
                Items = items,
                TotalCount = items.Count
            };
        }
    }
}
