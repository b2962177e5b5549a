/*
 * Reads and writes key/value settings stored as AppSetting rows in any DbContext, with reads
 * cached in memory for one hour. Strings are stored as-is and other types as JSON; a write saves
 * to the database and then drops the cached entry so the next read reloads it.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using System.Text.Json;

namespace Quanobex.Shared.Infrastructure.Services;

public class CachedSettingService<TDbContext>(TDbContext dbContext, IMemoryCache cache, ILogger<CachedSettingService<TDbContext>> logger) : ISettingService
    where TDbContext : DbContext
{
    private readonly TDbContext _dbContext = dbContext;
    private readonly IMemoryCache _cache = cache;
    private readonly ILogger<CachedSettingService<TDbContext>> _logger = logger;

    public async Task<T> GetValueAsync<T>(string key, T defaultValue, CancellationToken ct = default)
    {
        // The context type name is part of the key, so two contexts sharing one cache never see
        // each other's values, e.g. key "Sms" under FooDbContext becomes
        // "FooDbContext_Setting_Sms".
        var cacheKey = $"{typeof(TDbContext).Name}_Setting_{key}";

        // A cached null counts as a miss, so lookup falls through to the database.
        if (_cache.TryGetValue(cacheKey, out T? cachedValue) && cachedValue != null)
        {
            return cachedValue;
        }

        var setting = await _dbContext.Set<AppSetting>()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Key == key, ct);

        // A missing row or blank value returns the default without caching it, so each such call
        // queries the database again.
        if (setting == null || string.IsNullOrWhiteSpace(setting.Value))
        {
            return defaultValue;
        }

        try
        {
            T? resultValue;
            if (typeof(T) == typeof(string))
            {
                resultValue = (T)(object)setting.Value;
            }
            else
            {
                resultValue = JsonSerializer.Deserialize<T>(setting.Value);
            }

            // When JSON deserializes to null (e.g. the text "null"), the default is cached in its
            // place for the hour.
            var finalValue = resultValue ?? defaultValue;

            _cache.Set(cacheKey, finalValue, TimeSpan.FromHours(1));

            return finalValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    public async Task SetValueAsync<T>(string key, T value, string description = "", CancellationToken ct = default)
    {
        // A null string value is stored as ""; non-string values, including null, go through JSON.
        var stringValue = typeof(T) == typeof(string) ? value?.ToString() ?? "" : JsonSerializer.Serialize(value);

        var setting = await _dbContext.Set<AppSetting>().FirstOrDefaultAsync(x => x.Key == key, ct);

        if (setting == null)
        {
            _dbContext.Set<AppSetting>().Add(new AppSetting { Key = key, Value = stringValue, Description = description });
        }
        else
        {
            setting.Value = stringValue;
            // A blank description leaves the stored one unchanged.
            if (!string.IsNullOrWhiteSpace(description)) setting.Description = description;
        }

        await _dbContext.SaveChangesAsync(ct);

        var cacheKey = $"{typeof(TDbContext).Name}_Setting_{key}";
        // Removal happens only after the save succeeds; if saving throws, the old cached value
        // remains.
        _cache.Remove(cacheKey);
    }

    public async Task InitializeSettingAsync<T>(string key, T defaultValue, string description = "", CancellationToken ct = default)
    {
        // Existing keys are never overwritten, whatever their current value.
        var exists = await _dbContext.Set<AppSetting>().AnyAsync(x => x.Key == key, ct);
        if (!exists)
        {
            await SetValueAsync(key, defaultValue, description, ct);
        }
    }
}
