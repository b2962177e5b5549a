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
    public GlobalSettingService(IdentityDbContext dbContext, IMemoryCache cache, ILogger<CachedSettingService<IdentityDbContext>> logger)
        : base(dbContext, cache, logger)
    {
    }
}
