/*
 * Receives bot webhooks for the provider named in the route, and sends a "bot started" integration
 * event when the text is "/start" followed by a code. Each payload is logged, and a copy goes into
 * a static queue of recent entries that the authorized debug endpoint returns. Message text, chat
 * id, username and first name are read from either a "message" object or an "update" object. A
 * second authorized endpoint calls the messenger service directly so send errors show up in the
 * response.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Shared.Infrastructure.Controllers;

/// <summary>
/// متد دریافت پیام مستقیم و عمومی وب‌هوک‌های ربات‌های پیام‌رسان (تلگرام، بله و روبیکا)
/// </summary>
[ApiController]
[Route("api/webhooks/messenger")]
public class MessengerWebhookController : ControllerBase
{
    /// <summary>
    /// Static, so every request's controller instance shares one queue; entries are added in
    /// arrival order, oldest first.
    /// </summary>
    private static readonly ConcurrentQueue<string> _recentWebhooks = new ConcurrentQueue<string>();

    private readonly IEventPublisher _eventPublisher;
    private readonly IMessengerService _messengerService;
    private readonly ILogger<MessengerWebhookController> _logger;

    public MessengerWebhookController(
        IEventPublisher eventPublisher,
        IMessengerService messengerService,
        ILogger<MessengerWebhookController> logger)
    {
        _eventPublisher = eventPublisher;
        _messengerService = messengerService;
        _logger = logger;
    }

    /// <summary>
    /// گزارش و بازرسی آخرین وب‌هوک‌های دریافت شده (برای عیب‌یابی سریع)
    /// </summary>
    [HttpGet("debug/logs")]
    [Authorize]
    public IActionResult GetRecentWebhooks()
    {
        // Reverse turns the queue's oldest-first order into newest-first for display.
        return Ok(new { Count = _recentWebhooks.Count, Logs = _recentWebhooks.Reverse().ToList() });
    }

    /// <summary>
    /// تست ارسال مستقیم اطلاع‌رسانی برای دریافت شفاف خطاها در پاسخ پس از تست
    /// </summary>
    [HttpPost("debug/test-send")]
    [Authorize]
    public async Task<IActionResult> TestSendMessage([FromQuery] string provider, [FromQuery] string chatId, [FromQuery] string text)
    {
        try
        {
            var result = await _messengerService.SendMessageAsync(provider, chatId, text);
            // The service's boolean result only picks the message text; exceptions go to the catch
            // below and come back as 400 with the exception's message and stack trace.
            return Ok(new { Success = result, Message = result ? "پیام ارسال شد." : "خطا در ارسال پیام." });
        }
        catch (Exception ex)
        {
            return BadRequest(new { Error = ex.Message, StackTrace = ex.StackTrace });
        }
    }

    [HttpPost("{provider}")]
    [AllowAnonymous]
    public async Task<IActionResult> ReceiveWebhook(string provider, [FromBody] JsonElement payload)
    {
        try
        {
            var json = payload.GetRawText();
            _logger.LogInformation("📥 وب‌هوک جدید از [{Provider}]: {Json}", provider, json);

            // ذخیره لاگ برای مشاهده و بازرسی
            _recentWebhooks.Enqueue($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{provider.ToUpper()}] {json}");
            
            // The trim runs after each enqueue, so the queue ends near 50: the 51st entry pushes
            // out the oldest.
            while (_recentWebhooks.Count > 50)
            {
                _recentWebhooks.TryDequeue(out _);
            }

            // Fields missing from the payload stay empty, and the empty checks below then skip
            // publishing.
            string text = "";
            string chatId = "";
            string username = "";
            string firstName = "";

            // تلگرام: message.chat.id و message.text
            if (payload.TryGetProperty("message", out var message) && message.ValueKind != JsonValueKind.Null)
            {
                text = message.TryGetProperty("text", out var textElement) ? textElement.GetString() ?? "" : "";
                if (message.TryGetProperty("chat", out var chat) && chat.ValueKind != JsonValueKind.Null)
                {
                    // ToString gives the raw JSON number or string as text, so a numeric id of
                    // 12345 becomes "12345".
                    if (chat.TryGetProperty("id", out var cid)) chatId = cid.ToString();
                    if (chat.TryGetProperty("username", out var usr)) username = usr.GetString() ?? "";
                    if (chat.TryGetProperty("first_name", out var fnm)) firstName = fnm.GetString() ?? "";
                }
            }
            // بله و روبیکا: update.new_message.text و update.chat_id
            else if (payload.TryGetProperty("update", out var update) && update.ValueKind != JsonValueKind.Null)
            {
                // This shape supplies no username or first name, so those fields stay empty in the
                // event.
                if (update.TryGetProperty("new_message", out var newMsg) && newMsg.ValueKind != JsonValueKind.Null)
                {
                    text = newMsg.TryGetProperty("text", out var bt) ? bt.GetString() ?? "" : "";
                }
                if (update.TryGetProperty("chat_id", out var bcid))
                {
                    chatId = bcid.ToString();
                }
            }

            // بررسی استارت کامند از تلگرام/بله/روبیکا
            if (!string.IsNullOrEmpty(text) && text.StartsWith("/start") && !string.IsNullOrEmpty(chatId))
            {
                // For "/start abc123" this yields code "abc123". A bare "/start" gives an empty
                // code, and no event is published.
                var args = text.Split(' ');
                var code = args.Length > 1 ? args[1] : "";

                if (!string.IsNullOrEmpty(code))
                {
                    _logger.LogInformation("دریافت استارت از {Provider}. پِی‌لود: {Payload}, چت آیدی: {ChatId}", provider, code, chatId);

                    // The provider is lowercased, so "Telegram" and "telegram" in the route
                    // produce the same event value.
                    await _eventPublisher.PublishAsync(new BotStartedIntegrationEvent
                    {
                        Provider = provider.ToLower(),
                        ChatId = chatId,
                        Payload = code,
                        Username = username,
                        FirstName = firstName
                    });
                }
            }

            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در پردازش وب‌هوک پیام‌رسان {Provider}", provider);
            // The exception is logged, but the sender still gets 200 OK, the same answer as on
            // success.
            return Ok();
        }
    }
}
