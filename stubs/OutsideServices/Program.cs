// Stand-in for the outside services the back end reaches over HTTP: the SMS provider
// (IPPanelSmsService posts to Global.SmsSettings' BaseUrl + SendEndpoint/PatternEndpoint) and the
// messenger bot APIs (MessengerService posts to each platform's ApiUrl, ".../bot{token}/sendMessage").
// It accepts those requests, records each one and lists what it received at GET /sent.
using System.Collections.Concurrent;
using System.Text.Json;

namespace OutsideServices;

public static class OutsideServicesApp
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var received = new ConcurrentQueue<ReceivedRequest>();
        var nextId = 0;

        async Task<IResult> Record(HttpRequest request, string kind, Func<int, object> answer)
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            var id = Interlocked.Increment(ref nextId);
            received.Enqueue(new ReceivedRequest(id, kind, request.Path, body, DateTime.UtcNow));
            return Results.Ok(answer(id));
        }

        // SMS provider: plain ("webservice") and pattern sends share the shape { sending_type, sender, ... }.
        app.MapPost("/sms/{**endpoint}", (HttpRequest request) =>
            Record(request, "sms", id => new { status = "OK", data = new { message_outbox_ids = new[] { id } } }));

        // Messenger bot APIs: /{platform}/.../sendMessage with { chat_id, text }.
        app.MapPost("/{platform}/{**rest}", (HttpRequest request, string platform) =>
            Record(request, platform, id => new { ok = true, result = new { message_id = id } }));

        app.MapGet("/sent", () => received.ToArray());
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}

public record ReceivedRequest(int Id, string Kind, string Path, JsonElement Body, DateTime ReceivedAt);
