/*
 * Lists every chat user by display name, first making sure the caller has a ChatUser row so they
 * appear without a registration event.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

public class ChatUserService(ChatDbContext db, ICurrentUserService currentUser) : IChatUserService
{
    public async Task<List<ChatUserLookupDto>> GetAllUsersForLookupAsync()
    {
        await db.EnsureCurrentChatUserAsync(currentUser);
        return await db.ChatUsers
            .OrderBy(u => u.DisplayName)
            .Select(u => new ChatUserLookupDto { Id = u.Id, Username = u.Username, DisplayName = u.DisplayName })
            .ToListAsync();
    }
}
