/*
 * Cargo reception operations on manifests. Drafts are created and can be cancelled in bulk once
 * expired, and a driver's active draft can be looked up. Full receptions are created, listed,
 * read, updated, deleted and toggled closed. Further calls count prints, sync a manifest entity to
 * the legacy side, update freight, move an item to another shipper and report hours since a
 * driver's last reception.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ICargoReceptionService
    {
        Task<int> CreateDraftAsync(CreateManifestDraftDto input, CancellationToken ct = default);
        /// <summary>
        /// Returns a nullable id, so a driver may have no active draft.
        /// </summary>
        Task<int?> GetActiveDraftIdAsync(int driverId, CancellationToken ct = default);
        Task CancelExpiredDraftsAsync(CancellationToken ct = default);
        Task<CargoReceptionResultDto> CreateAsync(CreateCargoReceptionDto input, CancellationToken cancellationToken = default);
        Task<PagedResultDto<CargoManifestListDto>> GetPagedListAsync(CargoManifestFilterDto filter, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns the same DTO type that CreateAsync and UpdateAsync accept.
        /// </summary>
        Task<CreateCargoReceptionDto> GetByIdAsync(int id, CancellationToken cancellationToken = default);
        Task UpdateAsync(int id, CreateCargoReceptionDto input, CancellationToken cancellationToken = default);
        Task DeleteAsync(int id, CancellationToken cancellationToken = default);
        Task ToggleCloseStatusAsync(int id, CancellationToken cancellationToken = default);
        Task IncrementPrintCountAsync(int id, CancellationToken ct = default);
        Task SyncReceptionToLegacyAsync(Quanobex.Trading.Core.Entities.CargoManifest manifest, CancellationToken ct = default);
        Task UpdateFreightAsync(int id, UpdateManifestFreightDto input, CancellationToken ct = default);
        /// <summary>
        /// excludeManifestId lets a caller leave one manifest out, and the hours value returned is
        /// nullable.
        /// </summary>
        Task<double?> GetDriverLastReceptionHoursAgoAsync(int driverId, int? excludeManifestId = null, CancellationToken ct = default);
        Task MoveItemToShipperAsync(int manifestId, MoveCargoItemDto input, CancellationToken ct = default);
    }
}
