/*
 * Updates a person's national code and, keyed by legacy person id, reads an unsynced balance
 * difference and an unsynced statement.
 */
using System.Threading;
using System.Threading.Tasks;
using Quanobex.Trading.Application.DTOs.Persons;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IPersonService
    {
        Task UpdateNationalCodeAsync(int personId, UpdatePersonNationalCodeDto input, CancellationToken ct = default);
        Task<decimal> GetUnsyncedBalanceDifferenceAsync(int legacyPersonId, CancellationToken ct = default);
        Task<UnsyncedStatementResultDto> GetUnsyncedStatementAsync(int legacyPersonId, CancellationToken ct = default);
    }
}
