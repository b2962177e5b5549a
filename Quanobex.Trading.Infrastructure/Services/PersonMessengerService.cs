/*
 * Reads and maintains a person's messenger links through TradingDbContext. It lists active links
 * read without tracking with the default first, switches which link is the default, and deletes a
 * link. SetDefaultAsync rewrites IsDefault on every link the person has in a single save, so only
 * the chosen link ends up flagged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Trading.Application.DTOs.Messengers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public class PersonMessengerService : IPersonMessengerService
{
    private readonly TradingDbContext _dbContext;
    private readonly ILogger<PersonMessengerService> _logger;

    public PersonMessengerService(
        TradingDbContext dbContext,
        ILogger<PersonMessengerService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Only active links are returned. Sorting IsDefault descending puts true first, then newer Ids
    /// come first. For example, links 4 (default), 7 and 9 come back in the order 4, 9, 7.
    /// </summary>
    public async Task<List<PersonMessengerDto>> GetByPersonIdAsync(int personId, CancellationToken ct = default)
    {
        return await _dbContext.PersonMessengers
            .AsNoTracking()
            .Where(m => m.PersonId == personId && m.IsActive)
            .OrderByDescending(m => m.IsDefault)
            .ThenByDescending(m => m.Id)
            .Select(m => new PersonMessengerDto
            {
                Id = m.Id,
                PersonId = m.PersonId,
                Provider = m.Provider,
                ChatId = m.ChatId,
                Username = m.Username,
                FirstName = m.FirstName,
                IsDefault = m.IsDefault,
                IsActive = m.IsActive
            })
            .ToListAsync(ct);
    }

    /// <summary>
    /// An unknown id throws a plain Exception rather than returning quietly.
    /// </summary>
    public async Task SetDefaultAsync(int id, CancellationToken ct = default)
    {
        var target = await _dbContext.PersonMessengers.FindAsync(new object[] { id }, ct);

        if (target == null)
        {
            throw new Exception("پیام‌رسان یافت نشد.");
        }

        // لغو پیش‌فرض بودن سایر پیام‌رسان‌های همین شخص
        var otherMessengers = await _dbContext.PersonMessengers
            .Where(m => m.PersonId == target.PersonId)
            .ToListAsync(ct);

        // The loop covers every link the person has, including inactive ones and the target
        // itself, so the target is set to true and every other link to false.
        foreach (var other in otherMessengers)
        {
            other.IsDefault = (other.Id == id);
        }

        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("پیام‌رسان پیش‌فرض برای شخص {PersonId} به {Provider} تغییر یافت.", target.PersonId, target.Provider);
    }

    /// <summary>
    /// An unknown id is ignored, with no log entry and no exception.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var target = await _dbContext.PersonMessengers.FindAsync(new object[] { id }, ct);
        if (target != null)
        {
            _dbContext.PersonMessengers.Remove(target);
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogInformation("ارتباط پیام‌رسان {Provider} از شخص {PersonId} حذف شد.", target.Provider, target.PersonId);
        }
    }
}
