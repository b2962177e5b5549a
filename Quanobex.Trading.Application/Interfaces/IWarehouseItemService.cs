/*
 * Declares paged listing and create, read, update and delete for warehouse items. GetByIdAsync
 * returns the same create/update DTO that writes accept, while listing uses WarehouseItemDto.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Warehouse;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IWarehouseItemService
    {
        Task<PagedResultDto<WarehouseItemDto>> GetPagedListAsync(WarehouseItemFilterDto filter, CancellationToken ct = default);
        Task<CreateUpdateWarehouseItemDto> GetByIdAsync(int id, CancellationToken ct = default);
        Task CreateAsync(CreateUpdateWarehouseItemDto input, CancellationToken ct = default);
        Task UpdateAsync(int id, CreateUpdateWarehouseItemDto input, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
    }
}
