/*
 * Supplies lookup lists from the Identity data: the active locations as id and title pairs sorted
 * by title.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Identity.Application.DTOs;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Identity.Infrastructure.Data;

namespace Quanobex.Identity.Infrastructure.Services;

public class IdentityLookupService : IIdentityLookupService
{
    private readonly IdentityDbContext _dbContext;

    public IdentityLookupService(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<LookupItemDto>> GetActiveLocationsAsync()
    {
        // Read untracked because the rows are only projected and returned; with no active location
        // the list is empty.
        return await _dbContext.Locations.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.Title)
            .Select(x => new LookupItemDto { Id = x.Id, Title = x.Title })
            .ToListAsync();
    }
}
