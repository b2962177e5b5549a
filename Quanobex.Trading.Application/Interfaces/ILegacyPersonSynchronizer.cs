/*
 * One call syncs a person's fullName, mobile and mofo to the legacy side and returns an int;
 * legacyIdToUpdate is optional.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ILegacyPersonSynchronizer
    {
        Task<int> SyncPersonAsync(string fullName, string mobile, string mofo, int? legacyIdToUpdate = null, CancellationToken cancellationToken = default);
    }
}
