/*
 * Sends one text through a chosen bot, reading the shared messenger settings on every call. The
 * settings are read before the try block, so an exception while reading them reaches the caller.
 * After that point, every failure is logged and returns false instead of throwing.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Shared.Infrastructure.Services;

/// <summary>
/// Sends a text through a messenger bot (bale, eitaa, rubika) using the ApiUrl template and Token
/// from "Global.MessengerSettings"; {token} in the template is replaced by the token.
/// </summary>
public class MessengerService(
    HttpClient httpClient,
    IGlobalSettingService globalSettingService,
    ILogger<MessengerService> logger) : IMessengerService
{
    public async Task<bool> SendMessageAsync(string provider, string targetId, string text, string? fileUrl = null, CancellationToken ct = default)
    {
        var settings = await globalSettingService.GetValueAsync("Global.MessengerSettings", new MessengerGlobalSettingsDto(), ct);
        // Matching ignores case, so "Bale" selects the Bale settings. A null or unknown provider
        // gives null.
        var config = provider?.ToLowerInvariant() switch
        {
            "bale" => settings.Bale,
            "eitaa" => settings.Eitaa,
            "rubika" => settings.Rubika,
            _ => null
        };

        if (config == null || !config.IsActive || string.IsNullOrWhiteSpace(config.Token) || string.IsNullOrWhiteSpace(config.ApiUrl))
        {
            logger.LogWarning("ارسال پیام لغو شد: پیام‌رسان {Provider} ناشناخته، غیرفعال یا بدون توکن است.", provider);
            return false;
        }

        // With token "abc", the template "bot{token}/send" becomes "botabc/send". A template
        // without {token} is used as it is.
        var url = config.ApiUrl.Replace("{token}", config.Token);
        // The file is not uploaded; its URL is added to the text on a new line.
        var message = string.IsNullOrWhiteSpace(fileUrl) ? text : $"{text}\n{fileUrl}";

        try
        {
            var response = await httpClient.PostAsJsonAsync(url, new { chat_id = targetId, text = message }, ct);
            if (response.IsSuccessStatusCode) return true;

            logger.LogError("ارسال پیام به {Provider} ناموفق بود. وضعیت: {StatusCode}, نتیجه: {Body}", provider, (int)response.StatusCode, await response.Content.ReadAsStringAsync(ct));
            return false;
        }
        catch (Exception ex)
        {
            // A cancellation during the post also lands here and returns false.
            logger.LogError(ex, "خطای ارتباط با پیام‌رسان {Provider}", provider);
            return false;
        }
    }
}
