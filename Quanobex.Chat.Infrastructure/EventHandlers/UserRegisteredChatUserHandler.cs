/*
 * Upserts the ChatUser under the event's user id, so a repeated event refreshes username and
 * display name instead of adding a duplicate.
 */
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Chat.Infrastructure.EventHandlers;

/// <summary>
/// Each user Identity registers becomes a chat user under the same id.
/// </summary>
public class UserRegisteredChatUserHandler(ChatDbContext db) : IIntegrationEventHandler<UserRegisteredIntegrationEvent>
{
    public async Task HandleAsync(UserRegisteredIntegrationEvent integrationEvent)
    {
        // FindAsync by key also returns a user this context already tracks.
        var user = await db.ChatUsers.FindAsync(integrationEvent.UserId);
        if (user == null)
        {
            user = new ChatUser { Id = integrationEvent.UserId };
            db.ChatUsers.Add(user);
        }
        user.Username = integrationEvent.Username;
        user.DisplayName = integrationEvent.DisplayName;
        await db.SaveChangesAsync();
    }
}
