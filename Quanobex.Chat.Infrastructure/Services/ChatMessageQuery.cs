using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Core.Entities;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Infrastructure.Services;

/// <summary>
/// Reads chat messages into ChatMessageDto pages, shared by the conversation, context and
/// message services.
/// </summary>
internal static class ChatMessageQuery
{
    /// <summary>
    /// Page 1 holds the newest messages; each page is returned oldest first. A message counts as
    /// read by every reader other than its sender whose read time is at or after it.
    /// </summary>
    public static async Task<ChatHistoryResultDto> GetPageAsync(
        IQueryable<ChatMessage> messages, BaseFilterDto filter, string? currentUserId, List<ChatMessageViewerDto> readers)
    {
        var total = await messages.CountAsync();
        var page = await messages
            .OrderByDescending(m => m.Id)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Include(m => m.Sender)
            .Include(m => m.Conversation)
            .ToListAsync();
        page.Reverse();

        var data = page.Select(m =>
        {
            var dto = ToDto(m, currentUserId);
            dto.ReadBy = readers.Where(r => r.UserId != m.SenderUserId && r.ReadAt >= m.CreatedAt).ToList();
            dto.IsReadByAnyone = dto.ReadBy.Count > 0;
            return dto;
        }).ToList();

        return new ChatHistoryResultDto { Data = data, TotalCount = total, Page = filter.Page, PageSize = filter.PageSize };
    }

    public static ChatMessageDto ToDto(ChatMessage m, string? currentUserId) => new()
    {
        Id = m.Id,
        ConversationId = m.ConversationId,
        SenderDisplayName = m.Sender?.DisplayName ?? string.Empty,
        SenderUsername = m.Sender?.Username ?? string.Empty,
        Content = m.Content,
        ReplyToId = m.ReplyToId,
        CreatedAt = m.CreatedAt,
        IsMe = m.SenderUserId != null && m.SenderUserId == currentUserId,
        Type = m.Type,
        AttachmentUrl = m.AttachmentUrl,
        EntityId = m.Conversation?.RelatedEntityId ?? string.Empty
    };
}
