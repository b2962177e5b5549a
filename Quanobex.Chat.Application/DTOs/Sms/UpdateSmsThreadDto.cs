namespace Quanobex.Chat.Application.DTOs.Sms
{
    /// <summary>
    /// DTO برای به‌روزرسانی اطلاعات ترد موجود
    /// </summary>
    public class UpdateSmsThreadDto
    {
        public string? Title { get; set; }
        /// <summary>
        /// Empty by default; the DTO itself cannot tell "clear all members" apart from "no change".
        /// </summary>
        public List<int> ContactIds { get; set; } = new();
    }
}
