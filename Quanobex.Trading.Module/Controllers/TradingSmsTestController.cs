using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Trading.Application.DTOs.Sms;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Shared.Kernel.Attributes;

namespace Quanobex.Trading.Module.Controllers;

/// <summary>
/// Sends real messages through the configured web service, so it asks for the same permission as
/// sending a new SMS from the chat panel.
/// </summary>
[ApiController]
[Route("api/trading/sms-test")]
[Authorize]
[RequirePermission("Chat:Sms:Send")]
public class TradingSmsTestController : ControllerBase {
    private readonly ISmsTestService _smsTestService;

    public TradingSmsTestController(ISmsTestService smsTestService) {
        _smsTestService = smsTestService;
    }

    /// <summary>
    /// تست ارسال پیامک با استفاده از الگو و جایگذاری متغیرها
    /// </summary>
    [HttpPost("send-by-template")]
    public async Task<IActionResult> SendByTemplate([FromBody] SmsTestRequestDto request) {
        try {
            // A false result is treated as a provider or panel-settings failure and answered with
            // 400 and a fixed message. A thrown exception is also returned as 400, but its message
            // is passed to the caller as is.
            var success = await _smsTestService.SendByTemplateAsync(request);
            if (success)
                return Ok(new { Message = "پیامک با موفقیت به وب‌سرویس ارسال شد." });

            return BadRequest(new { Message = "خطا در ارسال پیامک. تنظیمات پنل را بررسی کنید." });
        } catch (Exception ex) {
            return BadRequest(new { ex.Message });
        }
    }

    /// <summary>
    /// تست ارسال خام برای عیب‌یابی وب‌سرویس
    /// </summary>
    [HttpPost("raw-send")]
    public async Task<IActionResult> RawSend([FromBody] RawSmsRequestDto request) {
        try {
            var success = await _smsTestService.RawSendAsync(request);
            // Same contract as SendByTemplate: false gives 400, true gives 200, and any exception
            // becomes 400 carrying its message.
            return !success ? BadRequest(new { Message = "خطا در ارسال." }) : Ok(new { Message = "ارسال شد." });
        } catch (Exception ex) {
            return BadRequest(new { ex.Message });
        }
    }
}
