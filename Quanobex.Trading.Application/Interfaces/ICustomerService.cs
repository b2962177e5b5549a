/*
 * Customer management: create, read, update and delete through CreateUpdateCustomerDto, and change
 * a customer's category or CustomerType. The shippers tied to a customer can be listed by filter,
 * assigned and unassigned.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Customers;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ICustomerService
    {
        Task<PagedResultDto<CustomerListDto>> GetPagedListAsync(CustomerFilterDto filter, CancellationToken cancellationToken = default);
        Task<CreateUpdateCustomerDto> GetByIdAsync(int id, CancellationToken cancellationToken = default);
        Task<int> CreateAsync(CreateUpdateCustomerDto input, CancellationToken cancellationToken = default);
        Task UpdateAsync(int id, CreateUpdateCustomerDto input, CancellationToken cancellationToken = default);
        Task DeleteAsync(int id, CancellationToken cancellationToken = default);
        /// <summary>
        /// newCategoryId is nullable, so the signature accepts null as the new category.
        /// </summary>
        Task ChangeCategoryAsync(int id, int? newCategoryId, CancellationToken cancellationToken = default);
        Task ChangeTypeAsync(int id, Quanobex.Trading.Core.Enums.CustomerType newType, CancellationToken cancellationToken = default);
        Task<PagedResultDto<CustomerShipperDto>> GetRelatedShippersAsync(CustomerShipperFilterDto filter, CancellationToken cancellationToken = default);
        /// <summary>
        /// Assigning takes a DTO, while unassigning takes only the shipper id.
        /// </summary>
        Task AssignShipperAsync(int customerId, AssignCustomerShipperDto input, CancellationToken cancellationToken = default);
        Task UnassignShipperAsync(int customerId, int shipperId, CancellationToken cancellationToken = default);
    }
}
