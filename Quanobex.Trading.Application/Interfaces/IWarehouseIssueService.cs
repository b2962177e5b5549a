/*
 * Declares the warehouse issue operations in the same shape as the inbound service, adding a print
 * counter but no available-items query.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Warehouse;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IWarehouseIssueService
    {
        /// <summary>
        /// Returns an untyped object, the same result contract as inbound creation.
        /// </summary>
        Task<object> CreateAsync(CreateWarehouseIssueDto input, CancellationToken ct = default);
        Task<PagedResultDto<WarehouseIssueListDto>> GetPagedListAsync(WarehouseIssueFilterDto filter, CancellationToken ct = default);
        /// <summary>
        /// Takes only the issue id and returns nothing, so the new count is not reported back to
        /// the caller.
        /// </summary>
        Task IncrementPrintCountAsync(int id, CancellationToken ct = default);
        Task<WarehouseIssueDetailDto> GetByIdAsync(int id, CancellationToken ct = default);
        Task UpdateAsync(int id, CreateWarehouseIssueDto input, CancellationToken ct = default);
        Task UpdateDocumentsAsync(int id, List<string> documentUrls, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
    }
}
