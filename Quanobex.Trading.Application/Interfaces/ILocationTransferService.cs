/*
 * The lifecycle of a location transfer: a draft is created, updated or given more items, then
 * finalized and received. Drafts can be cancelled one at a time or in bulk once expired. Finalized
 * transfers can be edited or reverted to draft. The interface also manages which sources belong to
 * a location and counts draft and final prints.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ILocationTransferService
    {
        /// <summary>
        /// Returns an untyped object, as UpdateDraftAsync does.
        /// </summary>
        Task<object> CreateDraftAsync(CreateTransferDraftDto input, CancellationToken ct = default);
        Task<object> UpdateDraftAsync(int id, CreateTransferDraftDto input, CancellationToken ct = default);
        Task FinalizeTransferAsync(int id, FinalizeTransferDto input, CancellationToken ct = default);
        /// <summary>
        /// Takes its own ReceiveTransferDto, separate from FinalizeTransferDto, so receiving is a
        /// step apart from finalizing.
        /// </summary>
        Task ReceiveTransferAsync(int id, ReceiveTransferDto input, CancellationToken ct = default);
        Task CancelDraftAsync(int id, CancellationToken ct = default);
        Task CancelExpiredDraftsAsync(CancellationToken ct = default);

        Task<PagedResultDto<LocationTransferListDto>> GetPagedListAsync(LocationTransferFilterDto filter, CancellationToken ct = default);
        Task<LocationTransferDetailDto> GetByIdAsync(int id, CancellationToken ct = default);

        Task<PagedResultDto<LocationSourceGroupDto>> GetLocationSourcesAsync(LocationSourceGroupFilterDto filter, CancellationToken ct = default);
        Task AssignSourceToLocationAsync(AssignLocationSourceDto input, CancellationToken ct = default);
        /// <summary>
        /// Removal takes a single id, not the AssignLocationSourceDto used to assign.
        /// </summary>
        Task RemoveSourceFromLocationAsync(int id, CancellationToken ct = default);

        Task UpdateFinalizedTransferAsync(int id, UpdateFinalizedTransferDto input, CancellationToken ct = default);
        Task RevertToDraftAsync(int id, CancellationToken ct = default);
        Task IncrementDraftPrintCountAsync(int id, CancellationToken ct = default);
        Task IncrementFinalPrintCountAsync(int id, CancellationToken ct = default);
        Task AddItemsToDraftAsync(int id, System.Collections.Generic.List<TransferDraftItemDto> newItems, CancellationToken ct = default);
    }
}
