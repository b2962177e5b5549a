using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Quanobex.Identity.Infrastructure.Data;
using Quanobex.Shared.Infrastructure.Services;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Identity.Infrastructure.Services;

/// <summary>
/// The system-wide settings kept in Identity's GlobalSettings table, read through the shared cached
/// setting service (strings raw, other types as JSON).
/// </summary>
public class GlobalSettingService : CachedSettingService<IdentityDbContext>, IGlobalSettingService
{
    private readonly IdentityDbContext _dbContext;

    public GlobalSettingService(IdentityDbContext dbContext, IMemoryCache cache, ILogger<CachedSettingService<IdentityDbContext>> logger)
        : base(dbContext, cache, logger)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Returns the stored setting row itself (callers read its Value), or null when it is absent.
    /// </summary>
    public async Task<object?> GetSettingValueAsync(string key, Type type)
    {
        return await _dbContext.GlobalSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key);
    }
}
