/*
 * Sends the customer an SMS with a public view link when a cargo dispatch is finalized. The
 * handler checks a settings flag, reads the system domain, loads the dispatch with its customer,
 * driver, vehicle and item graph, requires a customer mobile, and requires an active template with
 * key CargoDispatch_Link. It then builds one parameter dictionary and sends it either through the
 * provider's pattern code or as text filled in locally. Each unmet condition logs and returns
 * without throwing, and the send result is only logged.
 */
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Application.Services;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.EventHandlers
{
    /// <summary>
    /// گوش‌دهنده به رویدادهای ادغامی CargoDispatchFinalizedEvent برای ارسال پیامک حرفه‌ای به مشتری.
    /// تماماً بر پایه قالب‌های پایگاه داده و پنل تنظیمات پیامک جامع سیستم هماهنگ شده است.
    /// </summary>
    public class SendSmsOnDispatchFinalizedHandler : IIntegrationEventHandler<CargoDispatchFinalizedEvent>
    {
        /// <summary>
        /// Dispatch data and SMS templates come from _tradingDb, the on/off flag from
        /// _settingService and the link domain from _globalSettingService.
        /// </summary>
        private readonly TradingDbContext _tradingDb;
        private readonly ISmsService _smsService;
        private readonly IGlobalSettingService _globalSettingService;
        private readonly ISettingService _settingService;
        private readonly ILogger<SendSmsOnDispatchFinalizedHandler> _logger;

        public SendSmsOnDispatchFinalizedHandler(
            TradingDbContext tradingDb,
            ISmsService smsService,
            IGlobalSettingService globalSettingService,
            ISettingService settingService,
            ILogger<SendSmsOnDispatchFinalizedHandler> logger)
        {
            _tradingDb = tradingDb;
            _smsService = smsService;
            _globalSettingService = globalSettingService;
            _settingService = settingService;
            _logger = logger;
        }

        public async Task HandleAsync(CargoDispatchFinalizedEvent integrationEvent)
        {
            _logger.LogInformation("--- دریافت رویداد نهایی‌سازی بارنامه {DispatchId} جهت ارسال پیامک ---", integrationEvent.DispatchId);

            // 1. بررسی فلگ فعال/غیرفعال بودن ارسال پیامک از طریق تنظیمات پیامک و قالب‌های سیستم
            bool sendSms = await _settingService.GetValueAsync<bool>("CargoDispatch.SendSmsOnFinalized", true);
            // The flag defaults to true, so SMS is sent when the setting is absent.
            if (!sendSms)
            {
                _logger.LogInformation("ارسال پیامک ارسال بار به دلیل خاموش بودن تنظیمات غیرفعال است.");
                return;
            }

            // 2. دریافت دامین اصلی سیستم
            string systemDomain = await _globalSettingService.GetValueAsync<string>("Global.SystemDomain", "http://system.example");

            // 3. واکشی حواله با تمامی جزئیات مورد نیاز
            var dispatch = await _tradingDb.CargoDispatches
                .Include(d => d.Customer).ThenInclude(c => c.Person)
                .Include(d => d.Driver).ThenInclude(dr => dr.Person)
                .Include(d => d.Vehicle)
                .Include(d => d.Items)
                    .ThenInclude(i => i.CargoItem)
                        .ThenInclude(ci => ci.CargoReception!)
                            .ThenInclude(cr => cr.Source!)
                                .ThenInclude(s => s.Shipper!)
                                    .ThenInclude(sh => sh.Person)
                .FirstOrDefaultAsync(d => d.Id == integrationEvent.DispatchId);

            // A missing dispatch only logs a warning; the handler returns normally.
            if (dispatch == null)
            {
                _logger.LogWarning("حواله {DispatchId} در دیتابیس یافت نشد. لغو ارسال پیامک.", integrationEvent.DispatchId);
                return;
            }

            // Null-conditional access covers a missing customer or person, and whitespace-only
            // numbers count as missing too.
            string? customerMobile = dispatch.Customer?.Person?.Mobile;
            if (string.IsNullOrWhiteSpace(customerMobile))
            {
                _logger.LogWarning("مشتری مربوط به حواله {DispatchId} شماره موبایل ثبت شده ندارد. لغو ارسال پیامک.", integrationEvent.DispatchId);
                return;
            }

            // 4. دریافت قالب پیامک 'CargoDispatch_Link' از دیتابیس
            var template = await _tradingDb.SmsTemplates.FirstOrDefaultAsync(t => t.Key == "CargoDispatch_Link");
            if (template == null)
            {
                _logger.LogWarning("قالب پیامک 'CargoDispatch_Link' در سیستم تعریف نشده است.");
                return;
            }

            // A template that exists but is switched off stops sending.
            if (!template.IsActive)
            {
                _logger.LogInformation("قالب پیامک 'CargoDispatch_Link' در دیتابیس غیرفعال (IsActive=false) است. پیامک ارسال نمی‌شود.");
                return;
            }

            // 5. آماده‌سازی متغیرهای داینامیک (با پر کردن تمامی پلیس‌هولدرهای قالب‌های پترن و متنی)
            string randomToken = dispatch.PublicToken;
            // Trimming the trailing slash keeps a single slash before "trading" when the
            // configured domain ends with "/".
            string cleanDomain = systemDomain.TrimEnd('/');
            string link = $"{cleanDomain}/trading/view/cargo-dispatch/{randomToken}";

            string? driverMobile = dispatch.Driver?.Person?.Mobile;
            string? plate = dispatch.Vehicle?.PlateNumber;
            string? note = dispatch.FreightDescription;
            decimal freight = dispatch.FreightAmount;

            // Plain values get fallbacks ("-" or a default name), while each *Line value is empty
            // when its data is missing or otherwise starts with a newline and label, so templates
            // can embed optional lines. customerName uses non-null access because the mobile check
            // above already proved Customer and Person exist. The date falls back to CreatedAt
            // when FinalizedAt is null. The freight format groups digits with the current
            // culture's separator, e.g. 1500000 becomes "1,500,000". freightLine appears only when
            // freight is positive, while freightAmount is always filled, so zero gives "0".
            var parameters = new Dictionary<string, string>
            {
                { "customerName", dispatch.Customer.Person.FullName },
                { "date", (dispatch.FinalizedAt ?? dispatch.CreatedAt).ToPersianDateString("/") },
                { "link", link },
                { "driverName", dispatch.Driver?.Person?.FullName ?? "نامشخص" },
                { "driverMobile", string.IsNullOrWhiteSpace(driverMobile) ? "-" : driverMobile },
                { "vehiclePlate", string.IsNullOrWhiteSpace(plate) ? "-" : plate },
                { "freightAmount", freight.ToString("#,0") },
                { "note", note ?? "" },
                { "driverMobileLine", string.IsNullOrWhiteSpace(driverMobile) ? "" : $"\nتلفن: {driverMobile}" },
                { "vehiclePlateLine", string.IsNullOrWhiteSpace(plate) ? "" : $"\nپلاک: {plate}" },
                { "freightLine", freight > 0 ? $"\nکرایه: {freight:#,0} ریال" : "" },
                { "noteLine", string.IsNullOrWhiteSpace(note) ? "" : $"\nتوضیحات: {note}" }
            };

            // The @ operator logs the dictionary as structured data.
            _logger.LogInformation("آماده‌سازی ارسال پیامک برای موبایل {Mobile}. مقادیر پارامترها: {@Parameters}", customerMobile, parameters);

            // 6. صدا زدن سرویس پیامک با قالب تعریف شده در پایگاه‌داده
            bool success = false;
            // The pattern route wins when IsPattern is set and a code exists. If IsPattern is true
            // but PatternCode is blank, the text template is used instead.
            if (template.IsPattern && !string.IsNullOrWhiteSpace(template.PatternCode))
            {
                success = await _smsService.SendPatternAsync(customerMobile, template.PatternCode, parameters);
            }
            else if (!string.IsNullOrWhiteSpace(template.Template))
            {
                string parsedMessage = SmsTemplateParser.ParseSimpleMessage(template.Template, parameters);
                success = await _smsService.SendSmsAsync(customerMobile, parsedMessage);
            }
            else
            {
                // Neither a pattern code nor text is present, so no SMS is sent.
                _logger.LogWarning("قالب 'CargoDispatch_Link' نه پترن کد دارد و نه متن پیام. ارسال لغو شد.");
                return;
            }

            // A false result from the SMS service is logged as an error only; no exception reaches
            // the caller.
            if (success)
            {
                _logger.LogInformation("پیامک حواله {DispatchId} با موفقیت به پنل تحویل داده شد.", integrationEvent.DispatchId);
            }
            else
            {
                _logger.LogError("خطا در تحویل پیامک حواله {DispatchId} به پنل.", integrationEvent.DispatchId);
            }
        }
    }
}
