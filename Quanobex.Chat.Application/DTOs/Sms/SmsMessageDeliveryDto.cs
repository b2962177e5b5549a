/*
 * Reports the outcome of one SMS send to a mobile number and contact name, with an optional error
 * message.
 */
namespace Quanobex.Chat.Application.DTOs.Sms
{
    public class SmsMessageDeliveryDto
    {
        public string TargetMobileNumber { get; set; } = string.Empty;
        public string ContactName { get; set; } = string.Empty;
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
