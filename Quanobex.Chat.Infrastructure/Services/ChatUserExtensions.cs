using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

internal static class ChatUserExtensions
{
    /// <summary>
    /// Makes the signed-in user a chat user if no UserRegistered event did (the seeded admin,
    /// users created at login). Returns the user id, or null outside a signed-in call.
    /// </summary>
    public static async Task<string?> EnsureCurrentChatUserAsync(this ChatDbContext db, ICurrentUserService currentUser)
    {
        var userId = currentUser.UserId;
        if (string.IsNullOrEmpty(userId)) return null;

        if (await db.ChatUsers.FindAsync(userId) == null)
        {
            db.ChatUsers.Add(new ChatUser
            {
                Id = userId,
                Username = currentUser.Username ?? string.Empty,
                DisplayName = currentUser.DisplayName ?? currentUser.Username ?? string.Empty
            });
            await db.SaveChangesAsync();
        }
        return userId;
    }
}
