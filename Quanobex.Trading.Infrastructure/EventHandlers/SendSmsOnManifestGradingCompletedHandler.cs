/*
 * Texts each reception's shipper a list of the grading parameters that came out negative, once a
 * manifest's grading is completed. It stops early if the setting is off, if the
 * "ManifestGradingCompleted" template is missing or inactive, or if the manifest is not found. It
 * loads the manifest with its receptions, sources, shipper persons and items, then fetches all
 * gradings for those items in one query. Each reception then filters that shared list in memory
 * and sends either a pattern SMS or a message parsed locally from the template.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.EventHandlers;

public class SendSmsOnManifestGradingCompletedHandler : IIntegrationEventHandler<ManifestGradingCompletedEvent>
{
    private readonly TradingDbContext _dbContext;
    private readonly ISmsService _smsService;
    private readonly ISettingService _settingService;
    private readonly ILogger<SendSmsOnManifestGradingCompletedHandler> _logger;

    public SendSmsOnManifestGradingCompletedHandler(
        TradingDbContext dbContext,
        ISmsService smsService,
        ISettingService settingService,
        ILogger<SendSmsOnManifestGradingCompletedHandler> logger)
    {
        _dbContext = dbContext;
        _smsService = smsService;
        _settingService = settingService;
        _logger = logger;
    }

    public async Task HandleAsync(ManifestGradingCompletedEvent integrationEvent)
    {
        // A missing setting falls back to true, so messages go out unless the setting turns them
        // off.
        var isEnabled = await _settingService.GetValueAsync<bool>("CargoReception.SendSmsOnGradingCompleted", true);
        if (!isEnabled)
        {
            return;
        }

        var template = await _dbContext.SmsTemplates
            .FirstOrDefaultAsync(t => t.Key == "ManifestGradingCompleted");

        // An absent or inactive template ends handling without logging anything.
        if (template == null || !template.IsActive)
        {
            return;
        }

        var manifest = await _dbContext.CargoManifests
            .Include(m => m.Receptions)
                .ThenInclude(r => r.Source)
                    .ThenInclude(s => s.Shipper)
                        .ThenInclude(sh => sh.Person)
            .Include(m => m.Receptions)
                .ThenInclude(r => r.Items)
            .FirstOrDefaultAsync(m => m.Id == integrationEvent.ManifestId);

        if (manifest == null)
        {
            return;
        }

        // Collecting item ids across all receptions lets the gradings load in a single query
        // rather than one query per reception.
        var itemIds = manifest.Receptions.SelectMany(r => r.Items).Select(i => i.Id).ToList();

        var gradings = await _dbContext.Set<CargoItemGrading>()
            .Include(g => g.Details)
                .ThenInclude(d => d.Parameter)
            .Where(g => itemIds.Contains(g.CargoItemId))
            .ToListAsync();

        foreach (var rec in manifest.Receptions)
        {
            // The fixed fallback name is used when the reception has no source or the source has
            // no title.
            var recipientName = rec.Source?.Title ?? "صاحب بار";
            var mobile = rec.Source?.Shipper?.Person?.Mobile;

            // Receptions with no shipper mobile are skipped, but the others in the manifest are
            // still processed.
            if (string.IsNullOrWhiteSpace(mobile))
            {
                continue;
            }

            var recItemIds = rec.Items.Select(i => i.Id).ToList();
            var recGradings = gradings.Where(g => recItemIds.Contains(g.CargoItemId)).ToList();

            // A detail counts as a problem only when its Value is below zero. Titles are
            // deduplicated, so values of -1 and -2 on the same parameter for two items give one
            // entry.
            var problemsList = recGradings
                .SelectMany(g => g.Details)
                .Where(d => d.Value < 0)
                .Select(d => d.Parameter.Title)
                .Distinct()
                .ToList();

            // Receptions with no negative details get no message.
            if (!problemsList.Any())
            {
                continue;
            }

            var problemsStr = string.Join("، ", problemsList);

            var variables = new Dictionary<string, string>
            {
                { "name", recipientName },
                { "problems", problemsStr }
            };

            // A pattern template needs a non-blank PatternCode. Otherwise the plain Template text
            // is used, and if both are blank, nothing is sent for this reception.
            if (template.IsPattern && !string.IsNullOrWhiteSpace(template.PatternCode))
            {
                await _smsService.SendPatternAsync(mobile, template.PatternCode, variables);
            }
            else if (!string.IsNullOrWhiteSpace(template.Template))
            {
                var messageText = Quanobex.Shared.Application.Services.SmsTemplateParser.ParseSimpleMessage(template.Template, variables);
                await _smsService.SendSmsAsync(mobile, messageText);
            }
        }
    }
}
