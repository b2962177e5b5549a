/*
 * Links a messenger chat to a person when a bot-start event carries a payload of the form
 * "Person_<id>". It matches the chat by provider and chat id across all records, then either
 * reassigns and revives the existing row or adds a new one to the person. After one save it
 * broadcasts a MessengerConnected system event to all notification clients and then sends a
 * confirmation text to the chat. The link is stored before either notification, so a failed
 * confirmation send leaves it in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.EventHandlers;

public class BotStartedPersonLinkHandler(
    TradingDbContext dbContext,
    ILogger<BotStartedPersonLinkHandler> logger,
    IAppNotificationService notificationService,
    IMessengerService messengerService) : IIntegrationEventHandler<BotStartedIntegrationEvent>
{
    private readonly TradingDbContext _dbContext = dbContext;
    private readonly ILogger<BotStartedPersonLinkHandler> _logger = logger;
    private readonly IAppNotificationService _notificationService = notificationService;
    private readonly IMessengerService _messengerService = messengerService;

    public async Task HandleAsync(BotStartedIntegrationEvent integrationEvent)
    {
        // Null, empty and non-"Person_" payloads end the handler without logging.
        if (string.IsNullOrEmpty(integrationEvent.Payload) || !integrationEvent.Payload.StartsWith("Person_"))
        {
            return;
        }

        // Example: "Person_42" splits into ["Person", "42"], giving personId 42; "Person_42_7"
        // yields three parts and "Person_abc" fails parsing, so both are ignored.
        var parts = integrationEvent.Payload.Split('_');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int personId))
        {
            return;
        }

        // Messengers are loaded here so the default checks below can read the person's current
        // records without another query.
        var person = await _dbContext.Persons
            .Include(p => p.Messengers)
            .FirstOrDefaultAsync(p => p.Id == personId);

        if (person == null)
        {
            return;
        }

        // IgnoreQueryFilters also finds rows hidden by the context's global filters, so a record
        // flagged IsDeleted with this provider and chat id is revived rather than duplicated,
        // whichever person owned it.
        var existingMessenger = await _dbContext.PersonMessengers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(m => m.Provider == integrationEvent.Provider && m.ChatId == integrationEvent.ChatId);

        if (existingMessenger != null)
        {
            // Moves the chat to this person even if another person held it.
            existingMessenger.PersonId = personId;
            existingMessenger.Username = integrationEvent.Username;
            existingMessenger.FirstName = integrationEvent.FirstName;
            existingMessenger.IsActive = true;
            existingMessenger.IsDeleted = false;

            // This looks for any other non-deleted messenger of the person, not only a default
            // one; only when none exists does this record become default, otherwise its IsDefault
            // value stays as it was.
            var hasOtherDefaultMessenger = person.Messengers.Any(m => !m.IsDeleted && m.Id != existingMessenger.Id);
            if (!hasOtherDefaultMessenger)
            {
                existingMessenger.IsDefault = true;
            }
        }
        else
        {
            // A new record becomes default only when the person has no non-deleted messenger yet.
            bool isDefault = !person.Messengers.Any(m => !m.IsDeleted);

            var newMessenger = new PersonMessenger
            {
                Provider = integrationEvent.Provider,
                ChatId = integrationEvent.ChatId,
                Username = integrationEvent.Username,
                FirstName = integrationEvent.FirstName,
                IsDefault = isDefault,
                IsActive = true
            };

            // Adding through the tracked navigation lets EF Core set the foreign key on save.
            person.Messengers.Add(newMessenger);
        }

        await _dbContext.SaveChangesAsync();

        _logger.LogInformation("پیام‌رسان {Provider} (ChatId: {ChatId}) با موفقیت به شخص {PersonId} متصل شد.", integrationEvent.Provider, integrationEvent.ChatId, personId);

        await _notificationService.SendToAllAsync("SystemEvent", new
        {
            type = "MessengerConnected",
            data = new { PersonId = personId, Provider = integrationEvent.Provider, ChatId = integrationEvent.ChatId }
        });

        // The confirmation is best-effort: an exception is logged as a warning and not rethrown.
        try
        {
            var msg = "✅ ارتباط حساب کاربری شما با این پیام‌رسان با موفقیت برقرار شد.\nاز این پس فاکتورها و اطلاعیه‌ها به صورت خودکار برای شما ارسال خواهد شد.";
            await _messengerService.SendMessageAsync(integrationEvent.Provider, integrationEvent.ChatId, msg);
            _logger.LogInformation("پیام تایید اتصال با موفقیت برای شخص {PersonId} به {Provider} ارسال شد.", personId, integrationEvent.Provider);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "اکانت متصل شد، اما ارسال پیام تاییدیه به پیام‌رسان {Provider} شخص {PersonId} با خطا مواجه شد.", integrationEvent.Provider, personId);
        }
    }
}
