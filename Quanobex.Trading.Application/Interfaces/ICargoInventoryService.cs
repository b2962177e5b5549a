/*
 * Cargo inventory queries and adjustments: filtered paged listing and pricing print data, an
 * unfiltered print list, price setting, close toggling, item deletion, daily aggregation,
 * consumption history, historical average weights, and calibration of a single cargo item.
 */
using Quanobex.Trading.Application.DTOs.Inventory;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ICargoInventoryService
    {
        Task<CargoInventoryPagedResultDto> GetPagedListAsync(CargoInventoryFilterDto filter, CancellationToken cancellationToken = default);
        Task<List<CargoInventoryListDto>> GetPrintListAsync(CancellationToken cancellationToken = default);
        Task DeleteCargoItemAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// Shares CargoInventoryFilterDto with GetPagedListAsync, while GetPrintListAsync takes no
        /// filter at all.
        /// </summary>
        Task<CargoPricingPrintResultDto> GetPricingPrintListAsync(CargoInventoryFilterDto filter, CancellationToken cancellationToken = default);
        Task SetPricesAsync(SetCargoPriceDto input, CancellationToken cancellationToken = default);
        Task ToggleCloseStatusAsync(int id, CancellationToken cancellationToken = default);
        /// <summary>
        /// targetDate defaults to null, and the result is an untyped object.
        /// </summary>
        Task<object> GetDailyAggregatedAsync(DateTime? targetDate = null, CancellationToken cancellationToken = default);
        Task<CargoConsumptionResponseDto> GetConsumptionHistoryAsync(CargoConsumptionFilterDto filter, CancellationToken ct = default);
        /// <summary>
        /// Takes a list of query strings and returns decimal values keyed by string.
        /// </summary>
        Task<Dictionary<string, decimal>> GetHistoricalAverageWeightsAsync(List<string> queries, CancellationToken ct = default);
        Task CalibrateCargoInventoryAsync(int cargoItemId, CancellationToken ct = default);
    }
}
