/*
 * Product create, read, update and delete, lookups of default products for POS and single sales, a
 * full sync with the legacy side, and a single-product sync by name.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Products;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface IProductService
    {
        Task<PagedResultDto<ProductListDto>> GetPagedListAsync(ProductFilterDto filter, CancellationToken ct = default);
        Task<CreateUpdateProductDto> GetByIdAsync(int id, CancellationToken ct = default);
        Task<int> CreateAsync(CreateUpdateProductDto input, CancellationToken ct = default);
        Task UpdateAsync(int id, CreateUpdateProductDto input, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
        /// <summary>
        /// Nullable result, unlike GetSingleSaleDefaultProductAsync, so there may be no default POS
        /// product.
        /// </summary>
        Task<ProductListDto?> GetDefaultPosProductAsync(CancellationToken ct = default);
        Task<ProductListDto> GetSingleSaleDefaultProductAsync(CancellationToken ct = default);
        Task SyncWithLegacyAsync(CancellationToken ct = default);
        /// <summary>
        /// legacyIdToUpdate is optional, and the call returns an int.
        /// </summary>
        Task<int> SyncSingleProductToLegacyAsync(string name, int? legacyIdToUpdate = null, CancellationToken ct = default);
    }
}
