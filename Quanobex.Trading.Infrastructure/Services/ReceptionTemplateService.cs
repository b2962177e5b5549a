/*
 * Reads the reception templates of one mode from the database as read-only data and returns them
 * as DTOs, each carrying its items with product names.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Templates;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public class ReceptionTemplateService : IReceptionTemplateService
{
    /// <summary>
    /// Injected context used by the query below; this class never disposes it.
    /// </summary>
    private readonly TradingDbContext _dbContext;

    public ReceptionTemplateService(TradingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<ReceptionTemplateDto>> GetTemplatesByModeAsync(ReceptionMode mode, CancellationToken cancellationToken = default)
    {
        // The mode filter runs in the database before the projection, so only matching templates
        // come back; with none, the result is an empty list.
        return await _dbContext.ReceptionTemplates
            .AsNoTracking()
            .Include(t => t.Items)
                .ThenInclude(i => i.Product)
            .Where(t => t.Mode == mode)
            .Select(t => new ReceptionTemplateDto
            {
                Id = t.Id,
                Title = t.Title,
                Mode = t.Mode,
                IsDefault = t.IsDefault,
                Items = t.Items.Select(i => new ReceptionTemplateItemDto
                {
                    ProductId = i.ProductId,
                    ProductName = i.Product.Name,
                    ContractType = i.ContractType
                }).ToList()
            })
            .ToListAsync(cancellationToken);
    }
}
