/*
 * Sends a test SMS in one of two ways: from a stored template looked up by key, or from the raw
 * content of the request. Each path ends in one of two calls. If a pattern code is available, it
 * calls the SMS service's pattern send. Otherwise it builds or takes a plain message text and
 * sends that instead. The bool each method returns is the SMS service's own result.
 */
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Application.Services;
using Quanobex.Trading.Application.DTOs.Sms;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Quanobex.Trading.Infrastructure.Services
{
    public class SmsTestService : ISmsTestService
    {
        private readonly ISmsService _smsService;
        private readonly TradingDbContext _dbContext;

        public SmsTestService(ISmsService smsService, TradingDbContext dbContext)
        {
            _smsService = smsService;
            _dbContext = dbContext;
        }

        public async Task<bool> SendByTemplateAsync(SmsTestRequestDto request)
        {
            // The template must match the key and also be active, so an inactive template with the
            // right key is treated the same as a missing one and throws.
            var template = await _dbContext.SmsTemplates
                .FirstOrDefaultAsync(t => t.Key == request.TemplateKey && t.IsActive);

            if (template == null)
                throw new Exception($"قالبی با کلید '{request.TemplateKey}' یافت نشد یا غیرفعال است.");

            // A pattern send needs both IsPattern and a non-blank PatternCode. A template marked
            // as a pattern but with a blank code falls through to the text path and uses its
            // Template text.
            if (template.IsPattern && !string.IsNullOrWhiteSpace(template.PatternCode))
            {
                return await _smsService.SendPatternAsync(
                    request.Mobile,
                    template.PatternCode,
                    request.Parameters
                );
            }
            else
            {
                string messageText;
                // A non-empty ListParameters takes precedence over Parameters. A null Template is
                // parsed as an empty string.
                if (request.ListParameters != null && request.ListParameters.Count > 0)
                {
                    messageText = SmsTemplateParser.ParseComplexMessage(
                        template.Template ?? string.Empty,
                        request.ListParameters
                    );
                }
                else
                {
                    messageText = SmsTemplateParser.ParseSimpleMessage(
                        template.Template ?? string.Empty,
                        request.Parameters
                    );
                }

                return await _smsService.SendSmsAsync(
                    request.Mobile,
                    messageText
                );
            }
        }

        public async Task<bool> RawSendAsync(RawSmsRequestDto request)
        {
            // A non-blank PatternCode wins even when Message is also set. Message is only checked
            // on the plain-text path.
            if (!string.IsNullOrWhiteSpace(request.PatternCode))
            {
                return await _smsService.SendPatternAsync(
                    request.Mobile,
                    request.PatternCode,
                    request.Parameters
                );
            }
            else
            {
                if (string.IsNullOrWhiteSpace(request.Message))
                    throw new Exception("برای ارسال ساده، متن پیام الزامی است.");

                return await _smsService.SendSmsAsync(
                    request.Mobile,
                    request.Message
                );
            }
        }
    }
}
