/*
 * Declares create, paged list, detail, update and delete for warehouse inbound records. It also
 * covers updating their attached document URLs and listing available inbound items, optionally for
 * one warehouse item.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Warehouse;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IWarehouseInboundService
    {
        /// <summary>
        /// Returns an untyped object, unlike the typed reads, so callers must inspect the result
        /// without a compile-time shape.
        /// </summary>
        Task<object> CreateAsync(CreateWarehouseInboundDto input, CancellationToken ct = default);
        Task<PagedResultDto<WarehouseInboundListDto>> GetPagedListAsync(WarehouseInboundFilterDto filter, CancellationToken ct = default);
        Task<WarehouseInboundDetailDto> GetByIdAsync(int id, CancellationToken ct = default);
        Task UpdateAsync(int id, CreateWarehouseInboundDto input, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
        Task UpdateDocumentsAsync(int id, List<string> documentUrls, CancellationToken ct = default);
        /// <summary>
        /// warehouseItemId defaults to null, in which case no item filter is passed.
        /// </summary>
        Task<List<AvailableWarehouseInboundItemDto>> GetAvailableItemsAsync(int? warehouseItemId = null, CancellationToken ct = default);
    }
}
