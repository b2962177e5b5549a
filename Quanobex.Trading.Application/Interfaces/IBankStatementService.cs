/*
 * Bank statement queries: paged account balances and a statement report for a filter. A separate
 * call toggles reconciliation, as described by a ToggleReconciliationDto.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IBankStatementService
    {
        Task<PagedResultDto<BankAccountBalanceDto>> GetBankBalancesAsync(SystemBankAccountFilterDto filter, CancellationToken ct = default);
        Task<BankStatementReportDto> GetStatementAsync(BankStatementFilterDto filter, CancellationToken ct = default);
        Task ToggleReconciliationAsync(ToggleReconciliationDto input, CancellationToken ct = default);
    }
}
