/*
 * Lists, pages, creates, updates and deletes the Locations rows of IdentityDbContext.
 * GetMyLocationsAsync checks the user's roles in the database, not in the token, and narrows to
 * the user's assigned locations unless the user is a SuperAdmin. Update and delete load the row by
 * key first and throw an Exception with a message when it is missing. Delete leaves the in-use
 * check to the Restrict foreign key on AppUserLocation.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Identity.Core.Entities;
using Quanobex.Identity.Infrastructure.Data;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Extensions;

namespace Quanobex.Identity.Infrastructure.Services;

public class LocationService : ILocationService
{
    private readonly IdentityDbContext _dbContext;

    public LocationService(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The user's active locations; a SuperAdmin (location -1 in the token) gets every active one.
    /// </summary>
    public async Task<List<object>> GetMyLocationsAsync(int userId)
    {
        // The role name is compared through the Role navigation, so the query joins AppUserRoles
        // to AppRoles.
        var isMasterAdmin = await _dbContext.AppUserRoles.AnyAsync(ur => ur.UserId == userId && ur.Role.Name == "SuperAdmin");
        var locations = _dbContext.Locations.AsNoTracking().Where(x => x.IsActive);
        if (!isMasterAdmin)
        {
            // Correlated subquery on AppUserLocations. A user with no assignments gets an empty
            // list, and assigned but inactive locations are already dropped by the IsActive
            // filter.
            locations = locations.Where(x => _dbContext.AppUserLocations.Any(ul => ul.UserId == userId && ul.LocationId == x.Id));
        }

        // Each item is an anonymous { Id, Title } cast to object, so the method returns
        // List<object>.
        return await locations.OrderBy(x => x.Title).Select(x => (object)new { x.Id, x.Title }).ToListAsync();
    }

    public async Task<PagedResultDto<LocationDto>> GetAllAsync(BaseFilterDto filter)
    {
        int page = filter.Page;
        int pageSize = filter.PageSize;

        var query = _dbContext.Locations.AsNoTracking();
        // Only "title" in any letter case sorts by Title; any other value, or null, sorts by Id.
        // Example: SortBy "Title" with SortDescending true gives titles Z to A.
        query = filter.SortBy?.ToLower() == "title"
            ? (filter.SortDescending ? query.OrderByDescending(x => x.Title) : query.OrderBy(x => x.Title))
            : (filter.SortDescending ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id));

        return new PagedResultDto<LocationDto>
        {
            Data = await query.Skip((page - 1) * pageSize).Take(pageSize)
                .Select(x => new LocationDto { Id = x.Id, Title = x.Title, IsActive = x.IsActive })
                .ToListAsync(),
            TotalCount = await query.CountAsync(),
            Page = page,
            PageSize = pageSize
        };
    }

    public async Task CreateAsync(LocationDto dto)
    {
        _dbContext.Locations.Add(new Location { Title = dto.Title, IsActive = dto.IsActive });
        await _dbContext.SaveChangesAsync();
    }

    public async Task UpdateAsync(int id, LocationDto dto)
    {
        // FindAsync returns a tracked entity, so the assignments below are saved as an update.
        var location = await _dbContext.Locations.FindAsync(id) ?? throw new Exception("مکان یافت نشد.");
        location.Title = dto.Title;
        location.IsActive = dto.IsActive;
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// A location still assigned to a user is refused by the database.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        var location = await _dbContext.Locations.FindAsync(id) ?? throw new Exception("مکان یافت نشد.");
        _dbContext.Locations.Remove(location);
        await _dbContext.SaveChangesSafeAsync();
    }
}
