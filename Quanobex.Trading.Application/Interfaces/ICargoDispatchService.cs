/*
 * The lifecycle of a cargo dispatch. It begins as a draft that can be updated or given more items,
 * and FinalizeDispatchAsync finalizes it. Drafts can be cancelled one at a time or in bulk once
 * expired. Finalized dispatches can be edited, cancelled or reverted to draft. Other members count
 * draft and final prints, look up a public invoice by token, build a daily report of finalized
 * dispatches and sync a dispatch entity to the legacy side.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ICargoDispatchService
    {
        Task<object> CreateDraftAsync(CreateDispatchDraftDto input, CancellationToken ct = default);
        Task<object> UpdateDraftAsync(int id, CreateDispatchDraftDto input, CancellationToken ct = default);
        /// <summary>
        /// keepAsDraft defaults to false, so callers that omit it do not ask to keep the dispatch
        /// in draft.
        /// </summary>
        Task FinalizeDispatchAsync(int id, FinalizeDispatchDto input, bool keepAsDraft = false, CancellationToken ct = default);
        Task<PagedResultDto<CargoDispatchListDto>> GetPagedListAsync(CargoDispatchFilterDto filter, CancellationToken ct = default);
        Task<CargoDispatchDetailDto> GetByIdAsync(int id, CancellationToken ct = default);
        Task CancelDraftAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// Takes no id or cutoff, so what counts as expired is left to the implementation.
        /// </summary>
        Task CancelExpiredDraftsAsync(CancellationToken ct = default);
        Task IncrementDraftPrintCountAsync(int id, CancellationToken ct = default);
        Task IncrementFinalPrintCountAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// Keyed only by a token string, with no id, and returns an untyped object.
        /// </summary>
        Task<object> GetPublicInvoiceByTokenAsync(string token, CancellationToken ct = default);
        Task UpdateFinalizedDispatchAsync(int id, UpdateFinalizedDispatchDto input, CancellationToken ct = default);
        Task<System.Collections.Generic.List<DailyDispatchReportDto>> GetDailyFinalizedReportAsync(CancellationToken ct = default);
        /// <summary>
        /// Unlike the other members, it takes a Core entity rather than an id or DTO, so the caller
        /// must already hold the dispatch.
        /// </summary>
        Task SyncDispatchToLegacyAsync(Quanobex.Trading.Core.Entities.CargoDispatch dispatch, CancellationToken ct = default);
        Task CancelFinalizedAsync(int id, CancellationToken ct = default);
        Task RevertToDraftAsync(int id, CancellationToken ct = default);
        Task RestoreDraftAsync(int id, CancellationToken ct = default);
        Task AddItemsToDraftAsync(int id, System.Collections.Generic.List<DispatchDraftItemDto> newItems, CancellationToken ct = default);
    }
}
