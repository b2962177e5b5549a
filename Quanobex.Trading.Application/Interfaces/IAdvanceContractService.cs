/*
 * Asynchronous operations on advance contracts: paged listing, fetch by id, create, update and
 * delete. Separate calls replace the document list, change the status, and link a financial
 * transaction or a warehouse issue. Every method takes an optional cancellation token.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.AdvanceContracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IAdvanceContractService
    {
        Task<PagedResultDto<AdvanceContractListDto>> GetPagedListAsync(AdvanceContractFilterDto filter, CancellationToken ct = default);
        /// <summary>
        /// Returns the create/update input shape, not the list row, so the result matches what
        /// UpdateAsync accepts.
        /// </summary>
        Task<CreateUpdateAdvanceContractDto> GetByIdAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// Returns an untyped object, so callers must know its runtime shape.
        /// </summary>
        Task<object> CreateAsync(CreateUpdateAdvanceContractDto input, CancellationToken ct = default);
        Task UpdateAsync(int id, CreateUpdateAdvanceContractDto input, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
        Task UpdateDocumentsAsync(int id, List<string> documentUrls, CancellationToken ct = default);
        /// <summary>
        /// Status is passed as a plain int, so the signature does not limit it to
        /// AdvanceContractStatus values.
        /// </summary>
        Task UpdateStatusAsync(int id, int statusId, CancellationToken ct = default);
        
        Task LinkFinancialTransactionAsync(int id, int transactionId, CancellationToken ct = default);
        Task LinkWarehouseIssueAsync(int id, int issueId, CancellationToken ct = default);
    }
}
