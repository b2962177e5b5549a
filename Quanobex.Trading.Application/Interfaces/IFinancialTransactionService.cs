/*
 * Financial transaction operations: paged listing with its own result type, single and batch
 * creation, update and delete. Further calls change cheque status, replace documents, sync an
 * entity to the legacy side, build a daily report for a date and calculate a fee.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Finance;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IFinancialTransactionService
    {
        Task<FinancialTransactionPagedResultDto> GetPagedListAsync(FinancialTransactionFilterDto filter, CancellationToken ct = default);
        /// <summary>
        /// Returns the same DTO that CreateAsync and UpdateAsync accept.
        /// </summary>
        Task<CreateFinancialTransactionDto> GetByIdAsync(int id, CancellationToken ct = default);
        Task<int> CreateAsync(CreateFinancialTransactionDto input, CancellationToken ct = default);
        /// <summary>
        /// Returns a list of ints, where CreateAsync returns a single int.
        /// </summary>
        Task<List<int>> CreateBatchAsync(List<CreateFinancialTransactionDto> inputs, CancellationToken ct = default);
        Task UpdateAsync(int id, CreateFinancialTransactionDto input, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
        Task ChangeChequeStatusAsync(int id, ChangeChequeStatusDto input, CancellationToken ct = default);
        Task UpdateDocumentsAsync(int id, List<string> documentUrls, CancellationToken ct = default);
        Task SyncTransactionToLegacyAsync(Quanobex.Trading.Core.Entities.FinancialTransaction trx, CancellationToken ct = default);
        Task<DailyFinancialReportDto> GetDailyReportAsync(DateTime date, CancellationToken ct = default);
        /// <summary>
        /// transactionTypeId may be null, and the fee comes back as a decimal computed for the
        /// given amount.
        /// </summary>
        Task<decimal> CalculateFeeAsync(int? transactionTypeId, decimal amount, CancellationToken ct = default);
    }
}
