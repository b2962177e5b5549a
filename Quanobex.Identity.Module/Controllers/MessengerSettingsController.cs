/*
 * Builds the list of enabled messenger platforms for the frontend from a single stored global
 * setting. The setting Global.MessengerSettings is read as a MessengerGlobalSettingsDto, with a
 * fresh DTO passed as the default argument. Each of the three platforms whose IsActive flag is set
 * adds an entry. That entry holds a fixed code, display name and colour, plus the configured bot
 * username and start-link template. Entries always appear in the order rubika, eitaa, bale, and
 * inactive platforms are skipped.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Identity.Module.Controllers;

[ApiController]
[Route("api/identity/messenger-settings")]
[Authorize]
public class MessengerSettingsController : ControllerBase
{
    private readonly IGlobalSettingService _globalSettingService;

    public MessengerSettingsController(IGlobalSettingService globalSettingService)
    {
        _globalSettingService = globalSettingService;
    }

    /// <summary>
    /// دریافت تنظیمات عمومی و فشرده پیام‌رسان‌ها برای فرانت‌اند
    /// </summary>
    [HttpGet("public-configs")]
    public async Task<IActionResult> GetPublicConfigs(CancellationToken ct)
    {
        var settings = await _globalSettingService.GetValueAsync("Global.MessengerSettings", new MessengerGlobalSettingsDto(), ct);

        // The entries are anonymous objects, so the list is typed as object. Each entry is
        // serialised with the property names Code, Name, Color, BotUsername and LinkTemplate.
        var activePlatforms = new List<object>();

        if (settings.Rubika.IsActive)
        {
            activePlatforms.Add(new
            {
                Code = "rubika",
                Name = "روبیکا",
                Color = "#7209b7",
                BotUsername = settings.Rubika.BotUsername,
                LinkTemplate = settings.Rubika.BotStartLinkTemplate
            });
        }

        if (settings.Eitaa.IsActive)
        {
            activePlatforms.Add(new
            {
                Code = "eitaa",
                Name = "ایتا",
                Color = "#f3722c",
                BotUsername = settings.Eitaa.BotUsername,
                LinkTemplate = settings.Eitaa.BotStartLinkTemplate
            });
        }

        if (settings.Bale.IsActive)
        {
            activePlatforms.Add(new
            {
                Code = "bale",
                Name = "بله",
                Color = "#45b172",
                BotUsername = settings.Bale.BotUsername,
                LinkTemplate = settings.Bale.BotStartLinkTemplate
            });
        }

        return Ok(activePlatforms);
    }
}
