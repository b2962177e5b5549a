/*
 * Manages SMS threads: finding or opening a thread for a set of contacts, sending and retrying
 * messages, paging through threads and messages, editing members, archiving, and soft deletion.
 * Sending builds one delivery per thread member, sends each through DeliverAsync, and saves the
 * message with all its deliveries at once. Retry reuses DeliverAsync on the stored deliveries.
 * Thread type follows the member count through ThreadType whenever members are set.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs.Sms;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

/// <summary>
/// SMS threads with chat contacts. Each message goes to every member's mobile through the shared
/// SMS service and keeps one delivery per contact with its result.
/// </summary>
public class SmsMessengerService(
    ChatDbContext db,
    ISmsService smsService,
    ICurrentUserService currentUser) : ISmsMessengerService
{
    public async Task SendMessageToThreadAsync(int threadId, string text, CancellationToken ct = default)
    {
        // Members and their contacts are loaded because each delivery needs the contact's mobile;
        // a missing thread throws before any SMS goes out.
        var thread = await db.SmsThreads.Include(t => t.Members).ThenInclude(m => m.Contact)
            .FirstOrDefaultAsync(t => t.Id == threadId, ct) ?? throw new KeyNotFoundException("رشته پیامکی یافت نشد.");

        var message = new SmsMessage { SmsThreadId = threadId, Content = text, SenderUserId = await db.EnsureCurrentChatUserAsync(currentUser) };
        // Texts go out one member at a time before the save; a thread with no members saves the
        // message with no deliveries.
        foreach (var member in thread.Members)
        {
            // A contact without a mobile still gets a delivery, with an empty number, which
            // DeliverAsync marks as failed without sending.
            var delivery = new SmsMessageDelivery { ChatContactId = member.ChatContactId, TargetMobileNumber = member.Contact.Mobile ?? string.Empty };
            await DeliverAsync(delivery, text);
            message.Deliveries.Add(delivery);
        }
        db.SmsMessages.Add(message);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Reuses the thread with exactly these contacts, else opens one: Single for one contact,
    /// Group for more.
    /// </summary>
    public async Task<int> GetOrCreateThreadAsync(StartSmsThreadDto input, CancellationToken ct = default)
    {
        // Duplicate ids are removed first; for example [3, 5, 5] becomes [3, 5].
        var contactIds = input.ContactIds.Distinct().ToList();
        // A thread matches when it has exactly as many members as there are distinct ids and all
        // of them are in the list. With [3, 5], members {5, 3} match, {3} fails the count and {3,
        // 7} fails the All check.
        var threadId = await db.SmsThreads
            .Where(t => t.Members.Count == contactIds.Count && t.Members.All(m => contactIds.Contains(m.ChatContactId)))
            .Select(t => (int?)t.Id)
            .FirstOrDefaultAsync(ct);

        if (threadId == null)
        {
            // Title and type are set only for a new thread, so a reused thread keeps its own
            // title. For example, two contacts give Group, while an empty id list creates a
            // memberless Single thread unless a memberless thread already exists.
            var thread = new SmsThread { Title = input.Title, Type = ThreadType(contactIds.Count) };
            foreach (var contactId in contactIds) thread.Members.Add(new SmsThreadMember { ChatContactId = contactId });
            db.SmsThreads.Add(thread);
            // Saved before any sending so the new thread has an Id.
            await db.SaveChangesAsync(ct);
            threadId = thread.Id;
        }

        // The initial message is sent whether the thread was reused or just created.
        if (!string.IsNullOrWhiteSpace(input.InitialMessage))
            await SendMessageToThreadAsync(threadId.Value, input.InitialMessage, ct);
        return threadId.Value;
    }

    public async Task<PagedResultDto<SmsThreadListDto>> GetPagedThreadsAsync(SmsThreadFilterDto filter, CancellationToken ct = default)
    {
        // Archived and active threads are listed separately: a thread's IsArchived must equal the
        // filter's flag.
        var query = db.SmsThreads.Where(t => t.IsArchived == filter.IsArchived);
        // The term matches as a substring of the title or of any member's mobile number.
        if (!string.IsNullOrWhiteSpace(filter.Term))
            query = query.Where(t => (t.Title != null && t.Title.Contains(filter.Term))
                || t.Members.Any(m => m.Contact.Mobile != null && m.Contact.Mobile.Contains(filter.Term)));

        var total = await query.CountAsync(ct);
        var items = await query
            .Select(t => new
            {
                t.Id,
                Title = t.Title ?? t.Members.Select(m => m.Contact.FullName).FirstOrDefault(),
                t.Type,
                t.IsArchived,
                MembersCount = t.Members.Count,
                Last = t.Messages.OrderByDescending(m => m.Id).Select(m => new { m.Content, m.CreatedAt }).FirstOrDefault(),
                Activity = t.Messages.Max(m => (DateTime?)m.CreatedAt) ?? t.CreatedAt
            })
            .OrderByDescending(x => x.Activity)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync(ct);

        return new PagedResultDto<SmsThreadListDto>
        {
            Data = items.Select(x => new SmsThreadListDto
            {
                Id = x.Id,
                Title = x.Title ?? string.Empty,
                Type = x.Type,
                IsArchived = x.IsArchived,
                MembersCount = x.MembersCount,
                LastMessageContent = x.Last?.Content ?? string.Empty,
                LastMessageDate = x.Last?.CreatedAt
            }).ToList(),
            TotalCount = total,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Page 1 holds the newest messages; each page is returned oldest first.
    /// </summary>
    public async Task<PagedResultDto<SmsMessageDto>> GetThreadMessagesAsync(SmsMessageFilterDto filter, CancellationToken ct = default)
    {
        var query = db.SmsMessages.Where(m => m.SmsThreadId == filter.ThreadId);
        var total = await query.CountAsync(ct);
        // The page is picked newest first; for example, with 45 messages and PageSize 20, page 1
        // holds the 20 newest and page 3 holds the 5 oldest.
        var messages = await query
            .OrderByDescending(m => m.Id)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(m => new SmsMessageDto
            {
                Id = m.Id,
                ThreadId = m.SmsThreadId,
                Content = m.Content,
                CreatedAt = m.CreatedAt,
                SenderDisplayName = m.Sender != null ? m.Sender.DisplayName : string.Empty,
                Deliveries = m.Deliveries.Select(d => new SmsMessageDeliveryDto
                {
                    TargetMobileNumber = d.TargetMobileNumber,
                    ContactName = d.Contact.FullName,
                    IsSuccess = d.IsSuccess,
                    ErrorMessage = d.ErrorMessage
                }).ToList()
            })
            .ToListAsync(ct);
        // Reverse runs only on the loaded list, so paging stays newest-first while each page reads
        // in chronological order.
        messages.Reverse();
        return new PagedResultDto<SmsMessageDto> { Data = messages, TotalCount = total, Page = filter.Page, PageSize = filter.PageSize };
    }

    public async Task ToggleArchiveThreadAsync(int threadId, CancellationToken ct = default)
    {
        var thread = await FindThreadAsync(threadId, ct);
        // A second call restores the previous state.
        thread.IsArchived = !thread.IsArchived;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An unknown thread gives an empty list rather than an exception.
    /// </summary>
    public Task<List<SmsThreadMemberDto>> GetThreadMembersAsync(int threadId, CancellationToken ct = default) =>
        db.SmsThreadMembers.Where(m => m.SmsThreadId == threadId)
            .Select(m => new SmsThreadMemberDto { ContactId = m.ChatContactId, FullName = m.Contact.FullName, Mobile = m.Contact.Mobile })
            .ToListAsync(ct);

    /// <summary>
    /// An empty contact list leaves the members as they are.
    /// </summary>
    public async Task UpdateThreadAsync(int threadId, UpdateSmsThreadDto input, CancellationToken ct = default)
    {
        var thread = await db.SmsThreads.Include(t => t.Members).FirstOrDefaultAsync(t => t.Id == threadId, ct)
            ?? throw new KeyNotFoundException("رشته پیامکی یافت نشد.");
        // The title is always overwritten, so a null title in the input clears it.
        thread.Title = input.Title;
        if (input.ContactIds.Count > 0)
        {
            // Members are diffed against the distinct ids: with members {1, 2} and input [2, 3,
            // 3], member 1 is removed, 3 is added, 2 stays, and the type becomes Group.
            var contactIds = input.ContactIds.Distinct().ToList();
            db.SmsThreadMembers.RemoveRange(thread.Members.Where(m => !contactIds.Contains(m.ChatContactId)).ToList());
            foreach (var contactId in contactIds.Where(id => thread.Members.All(m => m.ChatContactId != id)))
                db.SmsThreadMembers.Add(new SmsThreadMember { SmsThreadId = threadId, ChatContactId = contactId });
            thread.Type = ThreadType(contactIds.Count);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Sends again to the failed deliveries only.
    /// </summary>
    public async Task RetryMessageAsync(int messageId, CancellationToken ct = default)
    {
        var message = await db.SmsMessages.Include(m => m.Deliveries).FirstOrDefaultAsync(m => m.Id == messageId, ct)
            ?? throw new KeyNotFoundException("پیامک یافت نشد.");
        // Each resend overwrites IsSuccess and ErrorMessage with the new outcome; a missing
        // message throws before anything is sent.
        foreach (var delivery in message.Deliveries.Where(d => !d.IsSuccess))
            await DeliverAsync(delivery, message.Content);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteMessageAsync(int messageId, CancellationToken ct = default)
    {
        var message = await db.SmsMessages.FirstOrDefaultAsync(m => m.Id == messageId, ct)
            ?? throw new KeyNotFoundException("پیامک یافت نشد.");
        // Only the flag is set, so the row and its deliveries stay in the database.
        message.IsDeleted = true;
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteThreadAsync(int threadId, CancellationToken ct = default)
    {
        var thread = await FindThreadAsync(threadId, ct);
        // Only the flag is set, so the thread row, its members and its messages are kept.
        thread.IsDeleted = true;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Zero or one contact gives Single; two or more give Group.
    /// </summary>
    private static SmsThreadType ThreadType(int contactCount) => contactCount > 1 ? SmsThreadType.Group : SmsThreadType.Single;

    /// <summary>
    /// Loads the thread without members, which is enough for changes to its own flags.
    /// </summary>
    private async Task<SmsThread> FindThreadAsync(int threadId, CancellationToken ct) =>
        await db.SmsThreads.FirstOrDefaultAsync(t => t.Id == threadId, ct) ?? throw new KeyNotFoundException("رشته پیامکی یافت نشد.");

    private async Task DeliverAsync(SmsMessageDelivery delivery, string text)
    {
        // A blank number short-circuits the && so no send is attempted; otherwise the result of
        // SendSmsAsync decides success. An exception from SendSmsAsync is not caught here.
        delivery.IsSuccess = !string.IsNullOrWhiteSpace(delivery.TargetMobileNumber)
            && await smsService.SendSmsAsync(delivery.TargetMobileNumber, text);
        // The message tells a missing number apart from a failed send, and it is cleared on
        // success, which matters when a retry succeeds.
        delivery.ErrorMessage = delivery.IsSuccess ? null
            : string.IsNullOrWhiteSpace(delivery.TargetMobileNumber) ? "شماره موبایل مخاطب ثبت نشده است." : "ارسال پیامک ناموفق بود.";
    }
}
