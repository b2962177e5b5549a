/*
 * Sends pattern, plain and bulk SMS messages through an HTTP web service whose address, endpoints,
 * auth header, sender and admin numbers are read from the global settings on every call. Each send
 * normalizes the numbers, merges them with the admin numbers, builds a JSON body, resets the
 * client's auth header and posts with a ten-second limit. Every method returns false instead of
 * throwing when the service is inactive, has no key, answers with a non-success status, times out
 * or hits a network error. The injected HttpClient's default headers are shared state that each
 * call clears and rewrites.
 */
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace Quanobex.Shared.Infrastructure.Services;

public class IPPanelSmsService(
    HttpClient httpClient,
    IGlobalSettingService globalSettingService,
    ILogger<IPPanelSmsService> logger) : ISmsService
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly IGlobalSettingService _globalSettingService = globalSettingService;
    private readonly ILogger<IPPanelSmsService> _logger = logger;

    /// <summary>
    /// Turns numbers into international form: "0123" becomes "+98123", "98123" becomes "+98123",
    /// "123" becomes "+123", and a number already starting with "+" is only trimmed; blank input is
    /// returned unchanged.
    /// </summary>
    private string FormatPhoneNumber(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return number;
        number = number.Trim();
        if (number.StartsWith("0")) return "+98" + number.Substring(1);
        if (number.StartsWith("98")) return "+" + number;
        if (!number.StartsWith("+")) return "+" + number;
        return number;
    }

    /// <summary>
    /// Primary numbers come first, then admin numbers; blanks are skipped and duplicates are
    /// dropped after formatting, so "0123" and "98123" collapse into one "+98123". Null lists are
    /// skipped.
    /// </summary>
    private List<string> CombineWithGlobalAdmins(IEnumerable<string> primaryMobiles, List<string>? adminMobiles)
    {
        var combined = new List<string>();

        if (primaryMobiles != null)
        {
            foreach (var mob in primaryMobiles)
            {
                if (!string.IsNullOrWhiteSpace(mob))
                {
                    var formatted = FormatPhoneNumber(mob);
                    if (!combined.Contains(formatted)) combined.Add(formatted);
                }
            }
        }

        if (adminMobiles != null)
        {
            foreach (var admin in adminMobiles)
            {
                if (!string.IsNullOrWhiteSpace(admin))
                {
                    var formatted = FormatPhoneNumber(admin);
                    if (!combined.Contains(formatted)) combined.Add(formatted);
                }
            }
        }

        return combined;
    }

    // -----------------------------------------------------------------
    // متد پترن (الگو)
    // -----------------------------------------------------------------
    public async Task<bool> SendPatternAsync(string mobile, string patternCode, Dictionary<string, string> parameters)
    {
        _logger.LogInformation("--- شروع درخواست ارسال پیامک پترن --- | شماره اصلی: {Mobile}, پترن کد: {PatternCode}", mobile, patternCode);

        // When the setting is missing, an empty settings object is used, which then fails the
        // check below.
        var settings = await _globalSettingService.GetValueAsync("Global.SmsSettings", new SmsGlobalSettingsDto());

        // Checked before any HTTP work, so a disabled service costs no request.
        if (!settings.IsActive || string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            _logger.LogWarning("ارسال پیامک پترن لغو شد: سرویس پیامک غیرفعال است یا کلید دسترسی تنظیم نشده است.");
            return false;
        }

        // Only a caller-supplied SupportNumber key is overwritten, and the caller's dictionary
        // itself is changed.
        if (parameters.ContainsKey("SupportNumber"))
        {
            parameters["SupportNumber"] = settings.SupportNumber;
        }

        // Admin numbers receive every pattern message alongside the main recipient.
        var recipients = CombineWithGlobalAdmins(new[] { mobile }, settings.AdminNotificationMobiles);

        var payload = new
        {
            sending_type = "pattern",
            sender = FormatPhoneNumber(settings.SenderNumber),
            code = patternCode,
            recipients = recipients,
            variables = parameters
        };

        // Trimming both sides leaves exactly one slash between parts, e.g. "base/" and "/pattern"
        // give "base/pattern".
        var patternApiUrl = settings.BaseUrl.TrimEnd('/') + "/" + settings.PatternEndpoint.TrimStart('/');
        // Prefix and key are joined with no separator, so the prefix must carry any space it
        // needs.
        var authHeader = settings.AuthHeaderPrefix + settings.ApiKey;
        // This text is built only for the debug log; the request body is serialized separately by
        // PostAsJsonAsync. Relaxed escaping keeps non-Latin text readable in the log.
        var payloadMessage = JsonSerializer.Serialize(payload, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        _logger.LogDebug("درخواست ارسالی به وب‌سرویس پیامک:\nURL: {Url}\nPayload: {Payload}", patternApiUrl, payloadMessage);

        // Clearing first removes the auth header left by the previous call on this client before
        // setting the current one.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(settings.AuthHeaderName, authHeader);

        // One ten-second limit covers both the post and reading the response body.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            var response = await _httpClient.PostAsJsonAsync(patternApiUrl, payload, cts.Token);
            var responseBody = await response.Content.ReadAsStringAsync(cts.Token);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("پیامک پترن با موفقیت به وب‌سرویس تحویل داده شد. وضعیت: {StatusCode}, نتیجه: {Body}", (int)response.StatusCode, responseBody);
                return true;
            }

            // Response headers are flattened to "Name: v1,v2 | Name2: v" for the error log.
            var errorHeaders = string.Join(" | ", response.Headers.Select(h => $"{h.Key}: {string.Join(",", h.Value)}"));
            _logger.LogError("شکست در ارسال پیامک پترن از سمت وب‌سرویس. وضعیت: {StatusCode}\nهدرها: {Headers}\nنتیجه: {Body}", (int)response.StatusCode, errorHeaders, responseBody);
            return false;
        }
        catch (TaskCanceledException)
        {
            // The ten-second limit firing surfaces as TaskCanceledException, so it is caught
            // before the general handler.
            _logger.LogError("تایم‌اوت در ارتباط با وب‌سرویس پیامک پترن (پنل در دسترس نیست).");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطای ارتباط شبکه در زمان درخواست به وب‌سرویس پیامک پترن.");
            return false;
        }
    }

    // -----------------------------------------------------------------
    // متد پیامک ساده (متنی)
    // -----------------------------------------------------------------
    public async Task<bool> SendSmsAsync(string mobile, string message)
    {
        _logger.LogInformation("--- شروع درخواست ارسال پیامک ساده --- | شماره اصلی: {Mobile}", mobile);

        // Settings are reread on every send, so changes apply on the next message.
        var settings = await _globalSettingService.GetValueAsync("Global.SmsSettings", new SmsGlobalSettingsDto());

        if (!settings.IsActive || string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            _logger.LogWarning("ارسال پیامک ساده لغو شد: سرویس پیامک غیرفعال است یا کلید دسترسی تنظیم نشده است.");
            return false;
        }

        // جایگزینی هوشمند شماره پشتیبانی در پیام
        var finalMessage = message.Replace("#SupportNumber#", settings.SupportNumber);

        // Admins receive a copy of every plain message as well.
        var recipients = CombineWithGlobalAdmins(new[] { mobile }, settings.AdminNotificationMobiles);

        // Unlike the pattern body, recipients sit nested under params; the @ lets the C# keyword
        // be used as the property name.
        var payload = new
        {
            sending_type = "webservice",
            sender = FormatPhoneNumber(settings.SenderNumber),
            message = finalMessage,
            @params = new { recipients }
        };

        var sendApiUrl = settings.BaseUrl.TrimEnd('/') + "/" + settings.SendEndpoint.TrimStart('/');
        var authHeader = settings.AuthHeaderPrefix + settings.ApiKey;

        var payloadMessage = JsonSerializer.Serialize(payload, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        _logger.LogDebug("درخواست ارسالی به وب‌سرویس پیامک (ساده):\nURL: {Url}\nPayload: {Payload}", sendApiUrl, payloadMessage);

        // The same header reset as in the pattern send, since both share the client's default
        // headers.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(settings.AuthHeaderName, authHeader);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            var response = await _httpClient.PostAsJsonAsync(sendApiUrl, payload, cts.Token);
            var responseBody = await response.Content.ReadAsStringAsync(cts.Token);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("پیامک ساده با موفقیت به وب‌سرویس تحویل داده شد. وضعیت: {StatusCode}, نتیجه: {Body}", (int)response.StatusCode, responseBody);
                return true;
            }

            var errorHeaders = string.Join(" | ", response.Headers.Select(h => $"{h.Key}: {string.Join(",", h.Value)}"));
            _logger.LogError("شکست در ارسال پیامک ساده از سمت وب‌سرویس. وضعیت: {StatusCode}\nهدرها: {Headers}\nنتیجه: {Body}", (int)response.StatusCode, errorHeaders, responseBody);
            return false;
        }
        catch (TaskCanceledException)
        {
            _logger.LogError("تایم‌اوت در ارتباط با وب‌سرویس پیامک ساده (پنل در دسترس نیست).");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطای ارتباط شبکه در زمان درخواست به وب‌سرویس پیامک ساده.");
            return false;
        }
    }

    /// <summary>
    /// Builds the same body as SendSmsAsync for many numbers at once; it returns false without
    /// logging when the service is inactive, and its failure log holds only the body.
    /// </summary>
    public async Task<bool> SendBulkSmsAsync(IEnumerable<string> mobiles, string message)
    {
        var settings = await _globalSettingService.GetValueAsync("Global.SmsSettings", new SmsGlobalSettingsDto());

        if (!settings.IsActive || string.IsNullOrWhiteSpace(settings.ApiKey)) return false;

        var finalMessage = message.Replace("#SupportNumber#", settings.SupportNumber);
        // Numbers repeated across the input, once formatted, are sent only once, and the admins
        // are added once for the whole batch.
        var recipients = CombineWithGlobalAdmins(mobiles, settings.AdminNotificationMobiles);

        var payload = new
        {
            sending_type = "webservice",
            sender = FormatPhoneNumber(settings.SenderNumber),
            message = finalMessage,
            @params = new { recipients }
        };

        var sendApiUrl = settings.BaseUrl.TrimEnd('/') + "/" + settings.SendEndpoint.TrimStart('/');
        var authHeader = settings.AuthHeaderPrefix + settings.ApiKey;

        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(settings.AuthHeaderName, authHeader);

        // The whole batch gets one ten-second limit, however many recipients it has.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            var response = await _httpClient.PostAsJsonAsync(sendApiUrl, payload, cts.Token);
            var responseBody = await response.Content.ReadAsStringAsync(cts.Token);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("پیامک گروهی با موفقیت ارسال شد. نتیجه: {Body}", responseBody);
                return true;
            }

            _logger.LogError("شکست در ارسال گروهی: {Body}", responseBody);
            return false;
        }
        catch (TaskCanceledException)
        {
            _logger.LogError("تایم‌اوت در ارتباط با وب‌سرویس پیامک گروهی.");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطای ارتباط شبکه در زمان درخواست به وب‌سرویس پیامک گروهی.");
            return false;
        }
    }
}
