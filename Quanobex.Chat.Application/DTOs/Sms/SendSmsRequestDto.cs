namespace Quanobex.Chat.Application.DTOs.Sms
{
    /// <summary>
    /// DTO برای ارسال پیام پیامکی به شماره تلفن یا مخاطب موبایل
    /// </summary>
    public class SendSmsRequestDto
    {
        public string Message { get; set; } = string.Empty;
    }
}
