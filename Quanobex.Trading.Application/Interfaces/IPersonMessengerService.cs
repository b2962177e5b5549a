/*
 * Reads a person's messenger entries, marks one as default or deletes one; the last two take the
 * entry id, not the person id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quanobex.Trading.Application.DTOs.Messengers;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IPersonMessengerService
    {
        Task<List<PersonMessengerDto>> GetByPersonIdAsync(int personId, CancellationToken ct = default);
        Task SetDefaultAsync(int id, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
    }
}
