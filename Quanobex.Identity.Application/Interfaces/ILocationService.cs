/*
 * Declares a location list for one user, a paged listing through the shared base filter, and
 * create, update and delete of LocationDto records.
 */
using Quanobex.Identity.Application.DTOs;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Identity.Application.Interfaces;

public interface ILocationService
{
    /// <summary>
    /// Unlike the paged listing, this returns untyped objects.
    /// </summary>
    Task<List<object>> GetMyLocationsAsync(int userId);
    Task<PagedResultDto<LocationDto>> GetAllAsync(BaseFilterDto filter);
    Task CreateAsync(LocationDto dto);
    Task UpdateAsync(int id, LocationDto dto);
    Task DeleteAsync(int id);
}
