/*
 * SMS gateway settings: base address, send and pattern endpoint paths that default to the same
 * value, authorization header name and prefix, key, sender and support numbers, and a list of
 * admin mobiles that starts with two entries.
 */
namespace Quanobex.Shared.Application.DTOs;

public class SmsGlobalSettingsDto
{
    public bool IsActive { get; set; } = true;
    public string BaseUrl { get; set; } = "https://edge.ippanel.com/v1/api/";
    public string SendEndpoint { get; set; } = "send";
    public string PatternEndpoint { get; set; } = "send";
    public string AuthHeaderName { get; set; } = "Authorization";
    public string AuthHeaderPrefix { get; set; } = "";
    public string ApiKey { get; set; } = "YOUR_SMS_API_KEY";
    public string SenderNumber { get; set; } = "+989800000000";
    public string SupportNumber { get; set; } = "09120000001";
    public List<string> AdminNotificationMobiles { get; set; } = new() { "09120000002", "09120000001" };
}
