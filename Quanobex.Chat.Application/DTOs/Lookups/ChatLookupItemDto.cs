/*
 * One lookup result for search fields: an integer id, a title, and an optional subtitle and extra
 * text.
 */
namespace Quanobex.Chat.Application.DTOs.Lookups
{
    public class ChatLookupItemDto
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;

        public string? SubTitle { get; set; }

        public string? ExtraData { get; set; }
    }
}
