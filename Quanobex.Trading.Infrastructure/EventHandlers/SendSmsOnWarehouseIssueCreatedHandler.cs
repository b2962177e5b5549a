/*
 * Handles a warehouse-issue-created integration event and texts the cargo owner. The handler first
 * checks a setting, then loads the issue with its source, shipper person and items. It then stops
 * early on a missing issue, a missing mobile number, or a missing or inactive template. Otherwise
 * it sends one SMS per item through ISmsService, as a pattern message or as parsed plain text.
 * Failures are logged per item and do not stop the loop.
 */
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Application.Services;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.EventHandlers
{
    /// <summary>
    /// Sends the warehouse-issue SMS ('WarehouseIssue_Created') to the cargo owner, one message per
    /// issued item, when the setting 'WarehouseIssue.SendSmsOnCreated' is on.
    /// </summary>
    public class SendSmsOnWarehouseIssueCreatedHandler : IIntegrationEventHandler<WarehouseIssueCreatedEvent>
    {
        private readonly TradingDbContext _tradingDb;
        private readonly ISmsService _smsService;
        private readonly ISettingService _settingService;
        private readonly ILogger<SendSmsOnWarehouseIssueCreatedHandler> _logger;

        public SendSmsOnWarehouseIssueCreatedHandler(
            TradingDbContext tradingDb,
            ISmsService smsService,
            ISettingService settingService,
            ILogger<SendSmsOnWarehouseIssueCreatedHandler> logger)
        {
            _tradingDb = tradingDb;
            _smsService = smsService;
            _settingService = settingService;
            _logger = logger;
        }

        public async Task HandleAsync(WarehouseIssueCreatedEvent integrationEvent)
        {
            // The setting defaults to true, so SMS is sent when the key is absent.
            bool sendSms = await _settingService.GetValueAsync<bool>("WarehouseIssue.SendSmsOnCreated", true);
            if (!sendSms)
            {
                return;
            }

            // Loads the chain Source → Shipper → Person for the mobile number, and each item's
            // WarehouseItem for its title and unit.
            var issue = await _tradingDb.WarehouseIssues
                .Include(x => x.Source!)
                    .ThenInclude(s => s.Shipper!)
                        .ThenInclude(sh => sh.Person)
                .Include(x => x.Items)
                    .ThenInclude(i => i.WarehouseItem)
                .FirstOrDefaultAsync(x => x.Id == integrationEvent.IssueId);

            if (issue == null)
            {
                _logger.LogWarning("حواله خروج انبار {IssueId} یافت نشد. لغو ارسال پیامک.", integrationEvent.IssueId);
                return;
            }

            // A null anywhere in the chain gives a null mobile, and the handler stops with a
            // warning.
            string? mobile = issue.Source?.Shipper?.Person?.Mobile;
            if (string.IsNullOrWhiteSpace(mobile))
            {
                _logger.LogWarning("صاحب بار حواله خروج {IssueId} شماره موبایل ندارد. لغو ارسال پیامک.", integrationEvent.IssueId);
                return;
            }

            // The template is found by its fixed key. An inactive template is treated the same as
            // a missing one.
            var template = await _tradingDb.SmsTemplates.FirstOrDefaultAsync(t => t.Key == "WarehouseIssue_Created");
            if (template == null || !template.IsActive)
            {
                _logger.LogInformation("قالب پیامک 'WarehouseIssue_Created' تعریف نشده یا غیرفعال است.");
                return;
            }

            // An issue with no items sends nothing. Each item's message carries its own title,
            // amount and unit.
            foreach (var item in issue.Items)
            {
                // Amount uses "#,0.##", so 1234.5 becomes "1,234.5" and 1200 becomes "1,200"
                // (separators follow the current culture). Missing item titles and units become
                // empty strings.
                var parameters = new Dictionary<string, string>
                {
                    { "shipperName", issue.Source?.Title ?? "صاحب بار" },
                    { "issueCode", issue.IssueCode },
                    { "itemTitle", item.WarehouseItem?.Title ?? "" },
                    { "amount", item.Amount.ToString("#,0.##") },
                    { "unitName", item.WarehouseItem?.UnitName ?? "" },
                    { "receiverName", issue.ReceiverName }
                };

                bool success;
                // Pattern sending wins only when IsPattern is set and a pattern code is present.
                // Otherwise the plain template text, if any, has its parameters substituted.
                if (template.IsPattern && !string.IsNullOrWhiteSpace(template.PatternCode))
                {
                    success = await _smsService.SendPatternAsync(mobile, template.PatternCode, parameters);
                }
                else if (!string.IsNullOrWhiteSpace(template.Template))
                {
                    success = await _smsService.SendSmsAsync(mobile, SmsTemplateParser.ParseSimpleMessage(template.Template, parameters));
                }
                else
                {
                    // With neither a pattern code nor template text, the method returns without
                    // logging. No item receives a message.
                    return;
                }

                // A failed send is logged with the issue id, and the loop goes on to the next
                // item. There is no retry.
                if (!success)
                {
                    _logger.LogError("خطا در تحویل پیامک حواله خروج {IssueId} به پنل.", integrationEvent.IssueId);
                }
            }
        }
    }
}
