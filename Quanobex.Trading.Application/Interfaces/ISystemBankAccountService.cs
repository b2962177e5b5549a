/*
 * Declares paged listing and create, update and delete for system bank accounts, with one
 * SystemBankAccountDto shape used for both reading and writing.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ISystemBankAccountService
    {
        Task<PagedResultDto<SystemBankAccountDto>> GetPagedListAsync(SystemBankAccountFilterDto filter, CancellationToken cancellationToken = default);
        Task CreateAsync(SystemBankAccountDto input, CancellationToken cancellationToken = default);
        /// <summary>
        /// The account to change is passed separately as accountId, alongside the full DTO.
        /// </summary>
        Task UpdateAsync(int accountId, SystemBankAccountDto input, CancellationToken cancellationToken = default);
        Task DeleteAsync(int accountId, CancellationToken cancellationToken = default);
    }
}
