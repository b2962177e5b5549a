/*
 * Serves private and group conversations for the signed-in user. It finds or creates private
 * chats, creates groups, adds and removes members by role, builds the inbox, pages messages, marks
 * reads, toggles archive and lists members. GetMembershipAsync throws when the caller is not a
 * member, so reading, marking, archiving and listing members all need membership. Changes are
 * saved before SignalR notifications are sent, so a failing notification leaves the change saved.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

public class ConversationChatService(
    ChatDbContext db,
    ICurrentUserService currentUser,
    IDateTime dateTime,
    IMessageCommandService messageCommand,
    IChatNotificationService notifications) : IConversationChatService
{
    /// <summary>
    /// Returns the id of a private conversation holding both users, or null; if targetUserId is the
    /// caller, any private chat of theirs matches.
    /// </summary>
    public async Task<int?> CheckExistingPrivateChatAsync(string targetUserId)
    {
        var me = currentUser.UserId;
        return await db.Conversations
            .Where(c => c.Type == ConversationType.Private
                && c.Members.Any(m => m.MemberUserId == me)
                && c.Members.Any(m => m.MemberUserId == targetUserId))
            .Select(c => (int?)c.Id)
            .FirstOrDefaultAsync();
    }

    public async Task<int> GetOrCreatePrivateConversationAsync(StartPrivateChatDto dto)
    {
        // The caller's ChatUser must exist before a member row points at it.
        var me = await db.EnsureCurrentChatUserAsync(currentUser);
        var conversationId = await CheckExistingPrivateChatAsync(dto.TargetUserId);
        if (conversationId == null)
        {
            var conversation = new Conversation { Type = ConversationType.Private };
            conversation.Members.Add(new ConversationMember { MemberUserId = me! });
            conversation.Members.Add(new ConversationMember { MemberUserId = dto.TargetUserId });
            db.Conversations.Add(conversation);
            // Both member rows are saved with the conversation in one SaveChangesAsync, which also
            // fills conversation.Id.
            await db.SaveChangesAsync();
            conversationId = conversation.Id;
        }

        // An initial message is saved and pushed to the members only when it has non-whitespace
        // text; the id is returned either way.
        if (!string.IsNullOrWhiteSpace(dto.InitialMessage))
        {
            var result = await messageCommand.SaveMessageAsync(new SendMessageDto { ConversationId = conversationId, Content = dto.InitialMessage });
            await notifications.SendMessageToUsersAsync(result.MemberIds, result.Message!);
        }
        return conversationId.Value;
    }

    public async Task<int> CreateGroupConversationAsync(CreateGroupDto dto)
    {
        var me = await db.EnsureCurrentChatUserAsync(currentUser);
        var conversation = new Conversation { Type = ConversationType.Group, Title = dto.Title };
        conversation.Members.Add(new ConversationMember { MemberUserId = me!, Role = ConversationMemberRole.Owner });
        // The creator is added once as Owner; their id is dropped from the list and duplicates
        // removed, so ["b", "b", creator] gives members creator and b.
        foreach (var userId in dto.MemberUserIds.Where(u => u != me).Distinct())
            conversation.Members.Add(new ConversationMember { MemberUserId = userId });
        db.Conversations.Add(conversation);
        await db.SaveChangesAsync();

        // Everyone but the creator is told they were added, after the save so the conversation id
        // exists.
        foreach (var member in conversation.Members.Where(m => m.MemberUserId != me))
            await notifications.NotifyUserAddedToGroupAsync(member.MemberUserId, conversation.Id, conversation.Title!, me!);
        return conversation.Id;
    }

    /// <summary>
    /// Admins and the owner add members.
    /// </summary>
    public async Task AddMemberToGroupAsync(GroupMemberActionDto dto)
    {
        var me = currentUser.UserId;
        var members = await db.ConversationMembers.Where(m => m.ConversationId == dto.ConversationId).ToListAsync();
        var mine = members.FirstOrDefault(m => m.MemberUserId == me);
        // Only a member whose role compares at or above Admin may add; a non-member gets the same
        // error.
        if (mine == null || mine.Role < ConversationMemberRole.Admin)
            throw new UnauthorizedAccessException("شما اجازه افزودن عضو به این گروه را ندارید.");
        // Adding someone already a member returns without change or notification.
        if (members.Any(m => m.MemberUserId == dto.MemberId)) return;

        db.ConversationMembers.Add(new ConversationMember { ConversationId = dto.ConversationId, MemberUserId = dto.MemberId });
        await db.SaveChangesAsync();

        var title = await db.Conversations.Where(c => c.Id == dto.ConversationId).Select(c => c.Title).FirstOrDefaultAsync();
        await notifications.NotifyUserAddedToGroupAsync(dto.MemberId, dto.ConversationId, title ?? string.Empty, me!);
        // members was loaded before the add, so the existing members are told and the new member
        // is not.
        await notifications.NotifyGroupMemberJoinedAsync(members.Select(m => m.MemberUserId), dto.ConversationId, dto.MemberId);
    }

    /// <summary>
    /// A member may leave; others are removed only by a member of higher role.
    /// </summary>
    public async Task RemoveMemberFromGroupAsync(GroupMemberActionDto dto)
    {
        var me = currentUser.UserId;
        var members = await db.ConversationMembers.Where(m => m.ConversationId == dto.ConversationId).ToListAsync();
        var mine = members.FirstOrDefault(m => m.MemberUserId == me);
        var target = members.FirstOrDefault(m => m.MemberUserId == dto.MemberId);
        // A caller may remove themselves at any role, or a member of strictly lower role; an equal
        // or higher role is refused.
        if (mine == null || (target != null && target != mine && mine.Role <= target.Role))
            throw new UnauthorizedAccessException("شما اجازه حذف این عضو از گروه را ندارید.");
        // A MemberId that is not a member returns without change, after the caller's membership
        // check.
        if (target == null) return;

        db.ConversationMembers.Remove(target);
        await db.SaveChangesAsync();

        await notifications.NotifyUserRemovedFromGroupAsync(dto.MemberId, dto.ConversationId);
        // The remaining members, the caller included unless they left, get the left notice.
        await notifications.NotifyGroupMemberLeftAsync(members.Where(m => m != target).Select(m => m.MemberUserId), dto.ConversationId, dto.MemberId);
    }

    /// <summary>
    /// The user's private and group conversations, latest activity first. Unread counts the
    /// others' messages after the user's LastReadAt.
    /// </summary>
    public async Task<PagedResultDto<InboxItemDto>> GetUserInboxAsync(InboxFilterDto filter)
    {
        var me = currentUser.UserId;
        // Context conversations are left out; the total counts all the caller's private and group
        // conversations before paging.
        var query = db.Conversations.Where(c => c.Type != ConversationType.Context && c.Members.Any(m => m.MemberUserId == me));
        var total = await query.CountAsync();

        // Activity is the newest message time, or the creation time when there are no messages,
        // and orders the page. Unread counts others' messages after the caller's LastReadAt, or
        // all of them when it is null: read at 10:00 with others' messages at 9:59 and 10:05 gives
        // 1.
        var items = await query
            .Select(c => new
            {
                c.Id,
                c.Type,
                c.Title,
                OtherName = c.Members.Where(m => m.MemberUserId != me).Select(m => m.Member!.DisplayName).FirstOrDefault(),
                Last = c.Messages.OrderByDescending(m => m.Id).Select(m => new { m.Content, m.CreatedAt }).FirstOrDefault(),
                UnreadCount = c.Messages.Count(m => m.SenderUserId != me
                    && c.Members.Any(x => x.MemberUserId == me && (x.LastReadAt == null || m.CreatedAt > x.LastReadAt))),
                Activity = c.Messages.Max(m => (DateTime?)m.CreatedAt) ?? c.CreatedAt
            })
            .OrderByDescending(x => x.Activity)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync();

        return new PagedResultDto<InboxItemDto>
        {
            Data = items.Select(x => new InboxItemDto
            {
                ConversationId = x.Id,
                Type = x.Type,
                Title = (x.Type == ConversationType.Private ? x.OtherName : x.Title) ?? string.Empty,
                LastMessageContent = x.Last?.Content ?? string.Empty,
                LastMessageDate = x.Last?.CreatedAt,
                UnreadCount = x.UnreadCount
            }).ToList(),
            TotalCount = total,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    public async Task<object> GetConversationMessagesAsync(MessageFilterDto filter)
    {
        // Throws for non-members before anything is read.
        var member = await GetMembershipAsync(filter.ConversationId);
        // Readers are all members with their LastReadAt, the caller included; GetPageAsync leaves
        // out each message's own sender.
        var readers = await db.ConversationMembers
            .Where(m => m.ConversationId == filter.ConversationId)
            .Select(m => new ChatMessageViewerDto { UserId = m.MemberUserId, DisplayName = m.Member!.DisplayName, ReadAt = m.LastReadAt })
            .ToListAsync();

        var result = await ChatMessageQuery.GetPageAsync(
            db.ChatMessages.Where(m => m.ConversationId == filter.ConversationId), filter, member.MemberUserId, readers);
        result.LastReadAt = member.LastReadAt;
        result.IsArchived = member.Conversation.IsArchived;
        return result;
    }

    public async Task MarkConversationAsReadAsync(int conversationId)
    {
        var member = await GetMembershipAsync(conversationId);
        // Read state belongs to the member row; the receipt goes to the conversation's group with
        // the new time.
        member.LastReadAt = dateTime.Now;
        await db.SaveChangesAsync();
        await notifications.SendReadReceiptToGroupAsync(ConversationGroup(conversationId),
            new { conversationId, userId = member.MemberUserId, readAt = member.LastReadAt });
    }

    /// <summary>
    /// Archive belongs to the conversation, not to one member.
    /// </summary>
    public async Task ToggleArchiveConversationAsync(int conversationId)
    {
        // Any member may toggle; archiving records time and user, unarchiving clears both.
        var conversation = (await GetMembershipAsync(conversationId)).Conversation;
        conversation.IsArchived = !conversation.IsArchived;
        conversation.ArchivedAt = conversation.IsArchived ? dateTime.Now : null;
        conversation.ArchivedBy = conversation.IsArchived ? currentUser.UserId : null;
        await db.SaveChangesAsync();
    }

    public async Task<object> GetGroupMembersAsync(GroupMemberFilterDto filter)
    {
        // Called for its membership check, which throws for non-members.
        await GetMembershipAsync(filter.ConversationId);
        var query = db.ConversationMembers.Where(m => m.ConversationId == filter.ConversationId);
        return new PagedResultDto<object>
        {
            Data = await query
                .OrderByDescending(m => m.Role).ThenBy(m => m.Id)
                .Skip((filter.Page - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .Select(m => (object)new { userId = m.MemberUserId, m.Member!.Username, m.Member.DisplayName, m.Role, m.JoinedAt })
                .ToListAsync(),
            TotalCount = await query.CountAsync(),
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// The SignalR group of a private or group conversation, which its open views join.
    /// </summary>
    public static string ConversationGroup(int conversationId) => $"Conversation_{conversationId}";

    /// <summary>
    /// Loads the caller's member row with its conversation tracked, so callers can change
    /// LastReadAt or archive fields and save; throws UnauthorizedAccessException when the caller is
    /// not a member.
    /// </summary>
    private async Task<ConversationMember> GetMembershipAsync(int conversationId) =>
        await db.ConversationMembers.Include(m => m.Conversation)
            .FirstOrDefaultAsync(m => m.ConversationId == conversationId && m.MemberUserId == currentUser.UserId)
        ?? throw new UnauthorizedAccessException("شما عضو این گفتگو نیستید.");
}
