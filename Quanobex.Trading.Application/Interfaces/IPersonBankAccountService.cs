/*
 * A person's bank accounts: listing is paged by filter, creation is keyed by personId, and update
 * and delete are keyed by accountId.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IPersonBankAccountService
    {
        Task<PagedResultDto<PersonBankAccountDto>> GetPagedListAsync(PersonBankAccountFilterDto filter, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns no id, so the new account's id does not come back from this call.
        /// </summary>
        Task CreateAsync(int personId, PersonBankAccountDto input, CancellationToken cancellationToken = default);
        Task UpdateAsync(int accountId, PersonBankAccountDto input, CancellationToken cancellationToken = default);
        Task DeleteAsync(int accountId, CancellationToken cancellationToken = default);
    }
}
