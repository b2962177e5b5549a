/*
 * Covers the chat module's record-side features and SMS: tag and follow-up actions writing action
 * messages and history entries that the report filters, SMS threads built from contacts made by
 * PersonUpdated events and sent through the kit's listener, and the sync service reaching the
 * legacy connection. Each test builds a fresh kit.
 */
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.DTOs.Sms;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Services;
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Tests.Chat;

public class RecordAndSmsTests
{
    [Fact]
    public async Task Tag_and_follow_up_actions_write_history_and_action_messages_and_the_report_filters_them()
    {
        using var kit = new ChatTestKit();
        await kit.As("1", async s =>
        {
            var tags = kit.Get<ITagService>(s);
            // Title is the only field given; the returned tag's Id is used to assign and unassign
            // it.
            var tag = await tags.CreateTagAsync(new TagDto { Title = "بدهکار" });
            Assert.Single(await tags.GetAllTagsAsync());
            await tags.AssignTagAsync(new AssignTagDto { TagId = tag.Id, EntityType = "Person", EntityId = "7", LegacyId = "100", Title = "علی" });
            // Assign, unassign, set and clear follow-up are the four actions expected below as
            // four Action messages and four report entries.
            await tags.UnassignTagAsync(tag.Id, "Person", "7");
            var followUps = kit.Get<IFollowUpService>(s);
            await followUps.SetFollowUpAsync(new SetFollowUpDto { EntityType = "Person", EntityId = "7", FollowUpDate = "1405/01/15", Description = "تماس", LegacyId = "100", Title = "علی" });
            // Day 31 of a 30-day month is no date, not a Gregorian one.
            await Assert.ThrowsAsync<ArgumentException>(() => followUps.SetFollowUpAsync(new SetFollowUpDto { EntityType = "Person", EntityId = "7", FollowUpDate = "1405/07/31" }));
            // The refused follow-up above throws before writing anything, so the count stays at
            // four.
            await followUps.ClearFollowUpAsync("Person", "7");
        });
        await kit.As("2", async s =>
        {
            // User 2 reads the record's chat, so the action messages are visible to users other
            // than the one who acted.
            var messages = (ChatHistoryResultDto)await kit.Get<IContextChatService>(s).GetContextMessagesAsync(new EntityContextDto { EntityType = "Person", EntityId = "7" });
            Assert.Equal(4, messages.Data.Count(m => m.Type == ChatMessageType.Action));

            var report = kit.Get<IEntityHistoryReportService>(s);
            async Task<int> Count(HistoryReportFilterDto f) => (await report.GetHistoryTimelineAsync(f)).TotalCount;
            // Every identifying field matches at once, so all four entries still pass.
            Assert.Equal(4, await Count(new HistoryReportFilterDto { EntityType = "Person", EntityId = "7", LegacyId = "100", Title = "علی", ActorUserId = "1" }));
            // Only the assign action carries the TagAdded type.
            Assert.Equal(1, await Count(new HistoryReportFilterDto { ActionTypes = new() { "TagAdded" } }));
            // The tag title matches both the assign and the unassign entry.
            Assert.Equal(2, await Count(new HistoryReportFilterDto { TagTitle = "بدهکار" }));
            // The test expects two of the four entries to fall within this follow-up date range.
            Assert.Equal(2, await Count(new HistoryReportFilterDto { FollowUpFromDate = new DateTime(2026, 4, 1), FollowUpToDate = new DateTime(2026, 4, 30) }));
            // All entries were written during the test, so a window starting two days ahead or
            // ending two days back finds none.
            Assert.Equal(0, await Count(new HistoryReportFilterDto { ActionFromDate = DateTime.Now.AddDays(2) }));
            Assert.Equal(0, await Count(new HistoryReportFilterDto { ActionToDate = DateTime.Now.AddDays(-2) }));
            Assert.Equal(0, await Count(new HistoryReportFilterDto { EntityId = "8" }));
        });
    }

    [Fact]
    public async Task Sms_threads_take_their_type_from_the_contacts_deliver_once_per_contact_and_retry_only_failed()
    {
        using var kit = new ChatTestKit();
        // These events create the SMS contacts; the thread calls below expect them as contact ids
        // 1 and 2 in publish order.
        await kit.PublishAsync(new PersonUpdatedIntegrationEvent { PersonId = 10, FullName = "رضا", Mobile = "09120000011", Roles = "Customer" });
        await kit.PublishAsync(new PersonUpdatedIntegrationEvent { PersonId = 11, FullName = "حسن", Mobile = "09120000012", Roles = "Driver",
            Sources = new() { new() { SourceId = 3, LegacyId = 30, Title = "فروش" } } });
        // The failing set holds the number in the form the sender posts, so "09120000012" is
        // expected to go out as "+989120000012".
        kit.Failing.Add("+989120000012");

        await kit.As("1", async s =>
        {
            var sms = kit.Get<ISmsMessengerService>(s);
            // One contact gives a Single thread; no initial message is given.
            var single = await sms.GetOrCreateThreadAsync(new StartSmsThreadDto { ContactIds = new() { 1 } });
            // Two contacts give a Group thread, and the initial message is sent once to each
            // contact, one of which fails.
            var group = await sms.GetOrCreateThreadAsync(new StartSmsThreadDto { Title = "رانندگان", ContactIds = new() { 1, 2 }, InitialMessage = "بار آماده است" });
            // The same contacts in reverse order find the same thread, so the contact set is
            // matched without regard to order.
            Assert.Equal(group, await sms.GetOrCreateThreadAsync(new StartSmsThreadDto { ContactIds = new() { 2, 1 } }));
            var threads = (await sms.GetPagedThreadsAsync(new SmsThreadFilterDto())).Data;
            Assert.Equal(SmsThreadType.Single, threads.Single(t => t.Id == single).Type);
            Assert.Equal(SmsThreadType.Group, threads.Single(t => t.Id == group).Type);
            Assert.Equal(new[] { "+989120000011", "+989120000012" }, kit.SmsReceived.Order());

            var message = (await sms.GetThreadMessagesAsync(new SmsMessageFilterDto { ThreadId = group })).Data.Single();
            // Ordered by number, the first delivery succeeded and the second got the listener's
            // 500.
            Assert.Equal(new[] { true, false }, message.Deliveries.OrderBy(d => d.TargetMobileNumber).Select(d => d.IsSuccess));

            kit.Failing.Clear();
            // With nothing failing, the retry resends only the failed delivery, giving a third
            // recorded send to that number.
            await sms.RetryMessageAsync(message.Id);
            Assert.Equal(3, kit.SmsReceived.Count);
            Assert.Equal("+989120000012", kit.SmsReceived[2]);
            Assert.All((await sms.GetThreadMessagesAsync(new SmsMessageFilterDto { ThreadId = group })).Data.Single().Deliveries, d => Assert.True(d.IsSuccess));

            await sms.DeleteMessageAsync(message.Id);
            Assert.Empty((await sms.GetThreadMessagesAsync(new SmsMessageFilterDto { ThreadId = group })).Data);
            await sms.DeleteThreadAsync(single);
            // Deleting the single thread leaves only the group thread in the list.
            Assert.Equal(new[] { group }, (await sms.GetPagedThreadsAsync(new SmsThreadFilterDto())).Data.Select(t => t.Id));
        });
    }

    [Fact]
    public async Task Chat_sync_runs_the_account_balance_report_and_ends_at_the_legacy_connection()
    {
        using var kit = new ChatTestKit();
        await kit.As("1", async s =>
        {
            var sync = kit.Get<MasterSyncService>(s);
            // The full run with false is expected to finish without throwing.
            await sync.RunAllSyncsAsync(false);
            // An unknown sync name reports failure instead of throwing.
            Assert.False((await sync.RunSingleSyncAsync("Unknown", "1", "1")).Success);
            var result = await sync.RunSingleSyncAsync("AccountBalanceReport", "1", "1");
            Assert.False(result.Success);
            // The test expects this report's run to get as far as the legacy connection and fail
            // there, with LegacyServerRoot named in the error.
            Assert.Contains("LegacyServerRoot", result.ErrorMessage);
        });
    }
}
