/*
 * Messenger bot settings: a per-provider config (activation flag, username, token, API address,
 * start-link template) and a global object holding three such configs, each created on
 * construction so none starts null.
 */
namespace Quanobex.Shared.Application.DTOs;

public class MessengerConfigDto
{
    public bool IsActive { get; set; } = true;
    public string BotUsername { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string ApiUrl { get; set; } = string.Empty;
    public string BotStartLinkTemplate { get; set; } = string.Empty;
}

public class MessengerGlobalSettingsDto
{
    public MessengerConfigDto Bale { get; set; } = new();
    public MessengerConfigDto Eitaa { get; set; } = new();
    public MessengerConfigDto Rubika { get; set; } = new();
}
