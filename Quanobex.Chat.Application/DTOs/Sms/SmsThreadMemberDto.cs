namespace Quanobex.Chat.Application.DTOs.Sms
{
    /// <summary>
    /// DTO برای نمایش اطلاعات کامل یک عضو موجود در ترد پیامکی
    /// </summary>
    public class SmsThreadMemberDto
    {
        public int ContactId { get; set; }
        public string FullName { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a contact in a thread may have no mobile number.
        /// </summary>
        public string? Mobile { get; set; }
    }
}
