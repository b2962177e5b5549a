/*
 * Runs the chat module's conversation flows end to end through ChatTestKit: private chats, group
 * membership and record-bound chats. Each test builds a fresh kit, registers users "2" and "3"
 * through UserRegisteredIntegrationEvent, then switches identity with As. Values passed between
 * scopes, such as the conversation id, are captured in locals. Some calls go through
 * ConversationController, built directly on the scope's service, to check the HTTP status it maps
 * a refusal to.
 */
using Microsoft.AspNetCore.Mvc;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Module.Controllers;
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Tests.Chat;

public class ConversationTests
{
    /// <summary>
    /// User "1" is left without the event, so the tests also cover a chat user who is known only
    /// from acting.
    /// </summary>
    private static async Task<ChatTestKit> KitWithUsersAsync()
    {
        var kit = new ChatTestKit();
        foreach (var id in new[] { "2", "3" })
            await kit.PublishAsync(new UserRegisteredIntegrationEvent { UserId = id, Username = "user" + id, DisplayName = "user" + id });
        return kit;
    }

    [Fact]
    public async Task Private_chat_is_reused_counts_unread_after_last_read_refuses_outsiders_and_toggles_archive()
    {
        using var kit = await KitWithUsersAsync();
        // Filled inside the first As lambda and read by the later scopes.
        int id = 0;
        await kit.As("1", async s =>
        {
            var chat = kit.Get<IConversationChatService>(s);
            Assert.Null(await chat.CheckExistingPrivateChatAsync("2"));
            // The initial message becomes the conversation's first message, which user 2 later
            // sees as unread.
            id = await chat.GetOrCreatePrivateConversationAsync(new StartPrivateChatDto { TargetUserId = "2", InitialMessage = "سلام" });
            // A second start without a message must return the same id rather than open a
            // duplicate chat.
            Assert.Equal(id, await chat.GetOrCreatePrivateConversationAsync(new StartPrivateChatDto { TargetUserId = "2" }));
            Assert.Equal(id, await chat.CheckExistingPrivateChatAsync("2"));
            // The user who came without the event (seeded admin, login-made user) is a chat user too.
            Assert.Equal(new[] { "1", "2", "3" }, (await kit.Get<IChatUserService>(s).GetAllUsersForLookupAsync()).Select(u => u.Id).Order());
        });

        // Single fails if user 2 has more than one inbox entry, so this also checks that no extra
        // conversation was made.
        async Task<int> UnreadOf2() => (await InboxOf(kit, "2")).Single().UnreadCount;
        Assert.Equal(1, await UnreadOf2());
        // For a private chat, the title user 2 sees is the other party's display name, set by As
        // as "user" + id, so "1" gives "user1".
        Assert.Equal("user1", (await InboxOf(kit, "2")).Single().Title);
        // Marking read sets user 2's read point; only messages after it count as unread, so the
        // count drops to 0 and then returns to 1 after the second message.
        await kit.As("2", s => kit.Get<IConversationChatService>(s).MarkConversationAsReadAsync(id));
        Assert.Equal(0, await UnreadOf2());
        await kit.As("1", s => kit.Get<IMessageCommandService>(s).SaveMessageAsync(new SendMessageDto { ConversationId = id, Content = "دوم" }));
        Assert.Equal(1, await UnreadOf2());

        // User 3 is not a participant: the controller turns the refusal into a 403 ObjectResult,
        // while the service call itself throws.
        await kit.As("3", async s =>
        {
            var controller = new ConversationController(kit.Get<IConversationChatService>(s));
            Assert.Equal(403, ((ObjectResult)await controller.GetConversationMessages(id, new MessageFilterDto())).StatusCode);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                kit.Get<IMessageCommandService>(s).SaveMessageAsync(new SendMessageDto { ConversationId = id, Content = "x" }));
        });

        await kit.As("2", async s =>
        {
            var chat = kit.Get<IConversationChatService>(s);
            // The service returns object, so the result is cast to read Data and the archive
            // flags.
            var history = (ChatHistoryResultDto)await chat.GetConversationMessagesAsync(new MessageFilterDto { ConversationId = id });
            Assert.Equal(new[] { "سلام", "دوم" }, history.Data.Select(m => m.Content));
            // User 2 marked the conversation read before this, so the first message reports a
            // reader.
            Assert.True(history.Data[0].IsReadByAnyone);
            Assert.False(history.IsArchived);
            // Toggling twice must return the flag to unarchived, so the toggle flips state rather
            // than only setting it.
            await chat.ToggleArchiveConversationAsync(id);
            Assert.True(((ChatHistoryResultDto)await chat.GetConversationMessagesAsync(new MessageFilterDto { ConversationId = id })).IsArchived);
            await chat.ToggleArchiveConversationAsync(id);
            Assert.False(((ChatHistoryResultDto)await chat.GetConversationMessagesAsync(new MessageFilterDto { ConversationId = id })).IsArchived);
        });
    }

    [Fact]
    public async Task Group_members_are_added_and_removed_by_owner_and_refused_with_403_for_a_member()
    {
        using var kit = await KitWithUsersAsync();
        int id = 0;
        // User 1 creates the group and becomes its owner, with user 2 as a plain member.
        await kit.As("1", async s => id = await kit.Get<IConversationChatService>(s).CreateGroupConversationAsync(new CreateGroupDto { Title = "فروش", MemberUserIds = new() { "2" } }));

        // Covers both result kinds the controller returns: an ObjectResult with a null status is
        // counted as 200, and anything else must be a StatusCodeResult.
        static int StatusOf(IActionResult r) => r is ObjectResult o ? o.StatusCode ?? 200 : ((StatusCodeResult)r).StatusCode;
        var three = new GroupMemberActionDto { ConversationId = id, MemberId = "3" };
        // A non-owner member is refused with 403 when adding a member.
        await kit.As("2", async s => Assert.Equal(403, StatusOf(await new ConversationController(kit.Get<IConversationChatService>(s)).AddMember(three))));
        await kit.As("1", async s => Assert.Equal(200, StatusOf(await new ConversationController(kit.Get<IConversationChatService>(s)).AddMember(three))));
        // Three members: the owner, user 2 and the added user 3.
        Assert.Equal(3, await MemberCount(kit, id));
        await kit.As("2", async s => Assert.Equal(403, StatusOf(await new ConversationController(kit.Get<IConversationChatService>(s)).RemoveMember(three))));
        await kit.As("1", s => kit.Get<IConversationChatService>(s).RemoveMemberFromGroupAsync(three));
        // User 2 removes itself through the service, which the test expects to succeed even though
        // the same member was refused for user 3.
        await kit.As("2", s => kit.Get<IConversationChatService>(s).RemoveMemberFromGroupAsync(new GroupMemberActionDto { ConversationId = id, MemberId = "2" }));
        // Only the owner is left after removing 3 and 2.
        Assert.Equal(1, await MemberCount(kit, id));
        // The owner's inbox entry for a group carries the group's title.
        Assert.Equal("فروش", (await InboxOf(kit, "1")).Single().Title);
        // After leaving, the group no longer appears in user 2's inbox.
        Assert.Empty(await InboxOf(kit, "2"));
    }

    [Fact]
    public async Task Record_chat_tracks_unread_ids_and_archive_starts_a_new_conversation()
    {
        using var kit = await KitWithUsersAsync();
        // The same record context is reused for every read, mark and archive call below.
        var invoice = new EntityContextDto { EntityType = "Invoice", EntityId = "5" };
        // A first message on an entity with no conversation opens that record's chat.
        await kit.As("1", s => kit.Get<IMessageCommandService>(s).SaveMessageAsync(new SendMessageDto { EntityType = "Invoice", EntityId = "5", Content = "بررسی شود" }));

        await kit.As("2", async s =>
        {
            var chat = kit.Get<IContextChatService>(s);
            // Entity ids are returned as integers, so "5" comes back as 5.
            Assert.Equal(new[] { 5 }, await chat.GetUnreadEntityIdsAsync(new EntityTypeFilterDto { EntityType = "Invoice" }));
            await chat.MarkAsReadAsync(invoice);
            Assert.Empty(await chat.GetUnreadEntityIdsAsync(new EntityTypeFilterDto { EntityType = "Invoice" }));
            var history = (ChatHistoryResultDto)await chat.GetContextMessagesAsync(invoice);
            Assert.Single(history.Data);
            // Marking read records a read time that the history result exposes.
            Assert.NotNull(history.LastReadAt);

            await chat.ToggleArchiveAsync(invoice);
            history = (ChatHistoryResultDto)await chat.GetContextMessagesAsync(invoice);
            Assert.True(history.IsArchived);
            // After archiving, the current history is empty and the message moves to the archived
            // list.
            Assert.Empty(history.Data);
            Assert.Single(((ChatHistoryResultDto)await chat.GetArchivedMessagesAsync(invoice)).Data);
        });

        // A message after archiving starts a new conversation for the same record.
        await kit.As("1", s => kit.Get<IMessageCommandService>(s).SaveMessageAsync(new SendMessageDto { EntityType = "Invoice", EntityId = "5", Content = "جدید" }));
        await kit.As("2", async s =>
        {
            var history = (ChatHistoryResultDto)await kit.Get<IContextChatService>(s).GetContextMessagesAsync(invoice);
            // Only the new message shows, not archived and with HasArchivedHistory pointing at the
            // earlier one.
            Assert.Equal(new[] { "جدید" }, history.Data.Select(m => m.Content));
            Assert.False(history.IsArchived);
            Assert.True(history.HasArchivedHistory);
        });
    }

    /// <summary>
    /// Runs as the given user, so Host.User is left set to that user afterwards.
    /// </summary>
    private static async Task<List<InboxItemDto>> InboxOf(ChatTestKit kit, string userId)
    {
        // Assigned inside the lambda, which always runs before the return.
        List<InboxItemDto> items = null!;
        await kit.As(userId, async s => items = (await kit.Get<IConversationChatService>(s).GetUserInboxAsync(new InboxFilterDto())).Data);
        return items;
    }

    /// <summary>
    /// Always reads as user 1, the group's owner in the test that uses it.
    /// </summary>
    private static async Task<int> MemberCount(ChatTestKit kit, int id)
    {
        var count = 0;
        // The service returns object; the paged result is cast to read TotalCount.
        await kit.As("1", async s => count = ((Quanobex.Shared.Application.DTOs.PagedResultDto<object>)await kit.Get<IConversationChatService>(s)
            .GetGroupMembersAsync(new GroupMemberFilterDto { ConversationId = id })).TotalCount);
        return count;
    }
}
