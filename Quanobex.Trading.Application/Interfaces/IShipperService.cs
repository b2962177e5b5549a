/*
 * Declares paging and create, update and delete for shippers, plus two nested levels beneath them:
 * sources that belong to a shipper, and products linked to a source.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Shippers;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IShipperService
    {
        Task<PagedResultDto<ShipperListDto>> GetPagedListAsync(ShipperFilterDto filter, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns the create/update DTO rather than the list DTO, so a fetched record has the same
        /// shape that CreateAsync and UpdateAsync accept.
        /// </summary>
        Task<CreateUpdateShipperDto> GetByIdAsync(int id, CancellationToken cancellationToken = default);
        Task CreateAsync(CreateUpdateShipperDto input, CancellationToken cancellationToken = default);
        Task UpdateAsync(int id, CreateUpdateShipperDto input, CancellationToken cancellationToken = default);
        Task DeleteAsync(int id, CancellationToken cancellationToken = default);
        Task<PagedResultDto<ShipperSourceDto>> GetSourcesAsync(ShipperSourceFilterDto filter, CancellationToken cancellationToken = default);
        Task UpdateSourceAsync(int sourceId, CreateUpdateShipperSourceDto input, CancellationToken cancellationToken = default);
        Task DeleteSourceAsync(int sourceId, CancellationToken cancellationToken = default);
        Task<PagedResultDto<ShipperSourceProductDto>> GetSourceProductsAsync(ShipperSourceProductFilterDto filter, CancellationToken cancellationToken = default);
        /// <summary>
        /// A source is created under a shipperId but is later updated and deleted by its own
        /// sourceId alone.
        /// </summary>
        Task CreateSourceAsync(int shipperId, CreateUpdateShipperSourceDto input, CancellationToken cancellationToken = default);
        Task AddSourceProductAsync(int sourceId, int productId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Removal uses the link's own sourceProductId, not the sourceId and productId pair that
        /// was passed to add it.
        /// </summary>
        Task RemoveSourceProductAsync(int sourceProductId, CancellationToken cancellationToken = default);
    }
}
