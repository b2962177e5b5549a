/*
 * Drives the chat module end to end through its HTTP endpoints, its SignalR hub and, where no
 * endpoint exists, services resolved from the running program. All tests share one AppFactory and
 * therefore one database and one outside-services log. For that reason each test makes fresh
 * users, random record ids or unique titles, and matches results on those values, not on totals.
 * Hub events are awaited through TaskCompletionSource objects, each bounded by Wait.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Constants;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Events;

namespace Quanobex.Tests.Http;

/// <summary>
/// Tests in one xUnit collection share the fixture instance and do not run in parallel with each
/// other, but the rows they leave behind stay for the next test.
/// </summary>
[Collection("app")]
public class ChatHttpTests(AppFactory app)
{
    /// <summary>
    /// Upper bound for every awaited hub event, so a message that never arrives fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>Registers a new user through the users endpoint and logs it in.</summary>
    private async Task<(string Id, HttpClient Client)> NewUserAsync(HttpClient admin)
    {
        // Eight hex characters of a GUID give a name such as "chat" followed by 8 digits or
        // letters, new on every call.
        var name = "chat" + Guid.NewGuid().ToString("N")[..8];
        (await admin.PostAsJsonAsync("/api/identity/users", new { username = name, password = "pw", displayName = name })).EnsureSuccessStatusCode();
        // The user list is filtered by the new username and the first row's integer id is returned
        // as a string, the form the chat endpoints compare user ids in.
        var id = (await admin.GetFromJsonAsync<JsonElement>($"/api/identity/users?username={name}")).GetProperty("data")[0].GetProperty("id").GetInt32();
        return (id.ToString(), await app.LoginAsync(name, "pw"));
    }

    private async Task<HubConnection> HubAsync(HttpClient client)
    {
        // The hub reuses the bearer token the client got at login, so it connects as the same
        // user.
        var token = client.DefaultRequestHeaders.Authorization!.Parameter;
        var hub = new HubConnectionBuilder().WithUrl(new Uri(app.Server.BaseAddress, "/hubs/chat"), o =>
        {
            // Requests go through the in-memory test server's handler, since the program listens
            // on no real socket; long polling uses only plain HTTP requests, which that handler
            // serves.
            o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            o.AccessTokenProvider = () => Task.FromResult(token);
        }).Build();
        await hub.StartAsync();
        return hub;
    }

    /// <summary>
    /// Throws on any non-success status before the body is read, so a failed call stops the test at
    /// the request that failed.
    /// </summary>
    private static async Task<JsonElement> Json(Task<HttpResponseMessage> request)
    {
        var response = await request;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Private_chat_message_sent_through_the_hub_reaches_the_other_user_and_its_inbox()
    {
        var admin = await app.LoginAsync();
        var (bId, b) = await NewUserAsync(admin);
        // The new user must appear in the admin's chat user lookup, where ids are strings.
        Assert.Contains(await admin.GetFromJsonAsync<JsonElement[]>("/api/chat/users/lookup"), u => u.GetProperty("id").GetString() == bId);

        var id = (await Json(admin.PostAsJsonAsync("/api/chat/conversations/private", new { targetUserId = bId }))).GetProperty("conversationId").GetInt32();
        // Asking whether a private chat with the same user exists must return the conversation
        // just created, not a second one.
        Assert.Equal(id, (await admin.GetFromJsonAsync<JsonElement>($"/api/chat/conversations/private/exists/{bId}")).GetProperty("conversationId").GetInt32());

        await using var adminHub = await HubAsync(admin);
        await using var bHub = await HubAsync(b);
        // TrySetResult keeps only the first ReceiveMessage; later deliveries are ignored without
        // throwing.
        var received = new TaskCompletionSource<JsonElement>();
        bHub.On<JsonElement>("ReceiveMessage", m => received.TrySetResult(m));
        // Only the sender joins the conversation group; user b never calls JoinConversation, yet
        // must receive the message.
        await adminHub.InvokeAsync("JoinConversation", id);
        var sent = await adminHub.InvokeAsync<JsonElement>("SendMessage", new SendMessageDto { ConversationId = id, Content = "سلام" });
        Assert.Equal("سلام", sent.GetProperty("message").GetProperty("content").GetString());
        Assert.Equal("سلام", (await received.Task.WaitAsync(Wait)).GetProperty("content").GetString());
        // isMe is worked out per recipient: true in the sender's own reply and false in b's copy
        // of the same message.
        Assert.True(sent.GetProperty("message").GetProperty("isMe").GetBoolean());
        Assert.False((await received.Task).GetProperty("isMe").GetBoolean());

        // Single finds this conversation's inbox row and throws if it is missing or listed twice.
        async Task<int> Unread() => (await b.GetFromJsonAsync<JsonElement>("/api/chat/conversations/inbox")).GetProperty("data")
            .EnumerateArray().Single(c => c.GetProperty("conversationId").GetInt32() == id).GetProperty("unreadCount").GetInt32();
        Assert.Equal(1, await Unread());
        var messages = await b.GetFromJsonAsync<JsonElement>($"/api/chat/conversations/{id}/messages");
        Assert.Equal("سلام", messages.GetProperty("data")[0].GetProperty("content").GetString());
        (await b.PostAsync($"/api/chat/conversations/{id}/read", null)).EnsureSuccessStatusCode();
        // Posting read resets b's unread count from 1 to 0.
        Assert.Equal(0, await Unread());
        (await b.PostAsync($"/api/chat/conversations/{id}/archive", null)).EnsureSuccessStatusCode();
        // After b archives the conversation, its messages endpoint reports the conversation as
        // archived for b.
        Assert.True((await b.GetFromJsonAsync<JsonElement>($"/api/chat/conversations/{id}/messages")).GetProperty("isArchived").GetBoolean());
    }

    [Fact]
    public async Task Group_members_are_listed_added_and_removed_and_a_plain_member_is_refused()
    {
        var admin = await app.LoginAsync();
        var (bId, b) = await NewUserAsync(admin);
        var (cId, _) = await NewUserAsync(admin);
        // The creator becomes a member along with the one listed user, so the group starts with
        // two members.
        var id = (await Json(admin.PostAsJsonAsync("/api/chat/conversations/group", new { title = "گروه فروش", memberUserIds = new[] { bId } }))).GetProperty("conversationId").GetInt32();
        async Task<int> Members() => (await admin.GetFromJsonAsync<JsonElement>($"/api/chat/conversations/{id}/members")).GetProperty("totalCount").GetInt32();

        Assert.Equal(2, await Members());
        // User b is a plain member and gets 403 when adding another user; the admin's same request
        // then succeeds.
        Assert.Equal(HttpStatusCode.Forbidden, (await b.PostAsync($"/api/chat/conversations/{id}/members/{cId}", null)).StatusCode);
        (await admin.PostAsync($"/api/chat/conversations/{id}/members/{cId}", null)).EnsureSuccessStatusCode();
        Assert.Equal(3, await Members());
        (await admin.DeleteAsync($"/api/chat/conversations/{id}/members/{cId}")).EnsureSuccessStatusCode();
        Assert.Equal(2, await Members());
    }

    [Fact]
    public async Task Record_chat_message_through_the_hub_is_unread_for_others_until_read_and_archives()
    {
        var admin = await app.LoginAsync();
        var (_, b) = await NewUserAsync(admin);
        // A random id, formatted as text, keeps this record chat apart from record chats of other
        // tests in the shared database.
        var entityId = Random.Shared.Next(1, 1_000_000).ToString();
        var record = $"entityType=HttpOrder&entityId={entityId}";

        await using var hub = await HubAsync(admin);
        var received = new TaskCompletionSource<JsonElement>();
        hub.On<JsonElement>("ReceiveMessage", m => received.TrySetResult(m));
        // The sender joins the record's chat first, so its own message comes back to it as
        // ReceiveMessage.
        await hub.InvokeAsync("JoinEntityChat", "HttpOrder", entityId);
        await hub.InvokeAsync<JsonElement>("SendMessage", new SendMessageDto { EntityType = "HttpOrder", EntityId = entityId, Content = "بررسی شود" });
        Assert.Equal("بررسی شود", (await received.Task.WaitAsync(Wait)).GetProperty("content").GetString());

        // User b never joined this record chat, yet the record's id, parsed as an integer, is
        // listed among b's unread records.
        Assert.Contains(int.Parse(entityId), await b.GetFromJsonAsync<int[]>("/api/chat/contexts/unread-ids?entityType=HttpOrder"));
        (await b.PostAsync("/api/chat/contexts/read?" + record, null)).EnsureSuccessStatusCode();
        Assert.DoesNotContain(int.Parse(entityId), await b.GetFromJsonAsync<int[]>("/api/chat/contexts/unread-ids?entityType=HttpOrder"));

        (await admin.PostAsync("/api/chat/contexts/archive?" + record, null)).EnsureSuccessStatusCode();
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/chat/contexts/messages?" + record)).GetProperty("isArchived").GetBoolean());
        // After archiving, the archived list holds exactly the one message sent above.
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>("/api/chat/contexts/archived-messages?" + record)).GetProperty("data").GetArrayLength());
    }

    [Fact]
    public async Task Tags_and_follow_ups_show_in_the_record_chat_and_the_history_report()
    {
        var admin = await app.LoginAsync();
        var entityId = Random.Shared.Next(1, 1_000_000).ToString();
        var title = "tag" + entityId;
        var tagId = (await Json(admin.PostAsJsonAsync("/api/chat/tags", new { title }))).GetProperty("id").GetInt32();
        Assert.Contains(await admin.GetFromJsonAsync<JsonElement[]>("/api/chat/tags"), t => t.GetProperty("id").GetInt32() == tagId);

        await Json(admin.PostAsJsonAsync("/api/chat/tags/assign", new { tagId, entityType = "HttpPerson", entityId, title = "علی" }));
        await Json(admin.DeleteAsync($"/api/chat/tags/unassign?entityType=HttpPerson&entityId={entityId}&tagId={tagId}"));
        await Json(admin.PostAsJsonAsync("/api/chat/follow-ups", new { entityType = "HttpPerson", entityId, followUpDate = "1405/01/15", description = "تماس" }));
        await Json(admin.DeleteAsync($"/api/chat/follow-ups/clear?entityType=HttpPerson&entityId={entityId}"));

        var chat = await admin.GetFromJsonAsync<JsonElement>($"/api/chat/contexts/messages?entityType=HttpPerson&entityId={entityId}");
        // The four calls above each add one message of type 3 to the record chat: assign,
        // unassign, follow-up and clear.
        Assert.Equal(4, chat.GetProperty("data").EnumerateArray().Count(m => m.GetProperty("type").GetInt32() == 3));
        var report = $"/api/chat/reports/entity-history?entityType=HttpPerson&entityId={entityId}";
        Assert.Equal(4, (await admin.GetFromJsonAsync<JsonElement>(report)).GetProperty("totalCount").GetInt32());
        // Filtering the history by the tag's title leaves two of those four entries.
        Assert.Equal(2, (await admin.GetFromJsonAsync<JsonElement>(report + "&tagTitle=" + title)).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Sms_thread_message_reaches_the_outside_stand_in_once_per_contact()
    {
        var admin = await app.LoginAsync();
        var personId = Random.Shared.Next(100_000, 1_000_000);
        // Each mobile is "0912", the six-digit person id and a final 1 or 2, so both numbers are
        // unique to this test run.
        var mobiles = new[] { "0912" + personId + "1", "0912" + personId + "2" };
        // Publishing the integration events lets the program make the chat contacts; their ids are
        // then read straight from the chat database.
        using (var scope = app.Services.CreateScope())
            for (var i = 0; i < 2; i++)
                await scope.ServiceProvider.GetRequiredService<IEventPublisher>().PublishAsync(
                    new PersonUpdatedIntegrationEvent { PersonId = personId + i, FullName = "مشتری " + i, Mobile = mobiles[i], Roles = "Customer" });
        List<int> contactIds;
        using (var scope = app.Services.CreateScope())
            contactIds = await scope.ServiceProvider.GetRequiredService<ChatDbContext>().ChatContacts
                .Where(c => mobiles.Contains(c.Mobile)).Select(c => c.Id).ToListAsync();

        var id = (await Json(admin.PostAsJsonAsync("/api/chat/sms-threads", new { title = "مشتریان", contactIds }))).GetProperty("id").GetInt32();
        await Json(admin.PostAsJsonAsync($"/api/chat/sms-threads/{id}/messages", new { message = "بار آماده است" }));

        var sent = await app.SentAsync();
        foreach (var mobile in mobiles)
            Assert.Single(sent, s => s.GetProperty("kind").GetString() == "sms"
                && s.GetProperty("body").GetProperty("params").GetProperty("recipients")[0].GetString() == "+98" + mobile[1..]);
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>("/api/chat/sms-threads")).GetProperty("data").EnumerateArray(), t => t.GetProperty("id").GetInt32() == id);
        var message = (await admin.GetFromJsonAsync<JsonElement>($"/api/chat/sms-threads/{id}/messages")).GetProperty("data")[0];
        // Every delivery recorded on the thread's first message must be marked successful.
        Assert.All(message.GetProperty("deliveries").EnumerateArray(), d => Assert.True(d.GetProperty("isSuccess").GetBoolean()));
    }

    [Fact]
    public async Task Chat_sync_run_all_answers_and_SyncFinished_arrives_on_the_hub()
    {
        var admin = await app.LoginAsync();
        await using var hub = await HubAsync(admin);
        var finished = new TaskCompletionSource<JsonElement>();
        hub.On<JsonElement>("SyncFinished", e => finished.TrySetResult(e));

        // The run-all call must answer with a non-empty message, and the hub must then deliver
        // SyncFinished with entity type All.
        var answer = await Json(admin.PostAsync("/api/chat/sync/run-all", null));
        Assert.False(string.IsNullOrEmpty(answer.GetProperty("message").GetString()));
        Assert.Equal("All", (await finished.Task.WaitAsync(Wait)).GetProperty("entityType").GetString());
    }

    [Fact]
    public async Task Account_balance_report_row_snapshot_is_made_and_shows_in_the_record_chat()
    {
        var admin = await app.LoginAsync();
        // The row is stored directly, and its Id is assigned by SaveChangesAsync before the
        // snapshot is asked for by that id.
        var row = new AccountBalanceReportRow { LegacyId = 42, NameFamily = "حسن", Bed = 2500, Bes = 1000, Monde = -1500 };
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ChatDbContext>();
            db.AccountBalanceReportRows.Add(row);
            await db.SaveChangesAsync();
            var snapshot = await scope.ServiceProvider.GetRequiredService<IMessageCommandService>().TryCreateSnapshotAsync(
                new EntityContextDto { EntityType = ChatEntityTypes.AccountBalanceReport, EntityId = row.Id.ToString() });
            Assert.NotNull(snapshot);
        }

        var message = (await admin.GetFromJsonAsync<JsonElement>($"/api/chat/contexts/messages?entityType=AccountBalanceReport&entityId={row.Id}")).GetProperty("data")[0];
        // The snapshot is a type 2 message whose content is the row as JSON, keyed by the row's
        // property names.
        Assert.Equal(2, message.GetProperty("type").GetInt32());
        var content = JsonDocument.Parse(message.GetProperty("content").GetString()!).RootElement;
        Assert.Equal("حسن", content.GetProperty("NameFamily").GetString());
        Assert.Equal(-1500, content.GetProperty("Monde").GetDecimal());
    }
}
