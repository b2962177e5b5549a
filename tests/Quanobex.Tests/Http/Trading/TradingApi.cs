/*
 * Gives the HTTP tests a small client for the trading API and builders for the data a cargo job
 * needs. Call sends a request and returns the raw status and body. Send, and the verb helpers
 * built on it, turn any status of 300 or above into a failed assertion and parse the JSON body.
 * The builders create products, customers, shippers with sources, drivers and a two-line load
 * through these calls. They find created rows again by searching for a unique tag. The JsonElement
 * helpers read ids, numbers and arrays, and throw when a property is missing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Quanobex.Tests.Http.Trading;

/// <summary>
/// Calls under api/trading as a client would (JSON in, JSON out; a failed answer fails the test with
/// its body) and the reference data a cargo job starts from.
/// </summary>
public static class TradingApi
{
    /// <summary>
    /// Never fails on an error status, so tests can assert 400, 403 or 500 themselves.
    /// </summary>
    public static async Task<(int Status, string Body)> Call(this HttpClient client, HttpMethod method, string url, object? body = null)
    {
        // A url such as "sync/status" becomes "/api/trading/sync/status". A url starting with '/'
        // is sent as is. With no body, no content is sent.
        var request = new HttpRequestMessage(method, url.StartsWith('/') ? url : "/api/trading/" + url) { Content = body == null ? null : JsonContent.Create(body) };
        var response = await client.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public static async Task<JsonElement> Send(this HttpClient client, HttpMethod method, string url, object? body = null)
    {
        var (status, text) = await client.Call(method, url, body);
        // The message carries the method, url, status and at most 600 characters of the body.
        Assert.True(status < 300, $"{method} {url}: {status} {text[..Math.Min(text.Length, 600)]}");
        // An empty body gives the default JsonElement. Clone detaches the result from the parsed
        // document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public static Task<JsonElement> Get(this HttpClient c, string url) => c.Send(HttpMethod.Get, url);
    public static Task<JsonElement> Post(this HttpClient c, string url, object? body = null) => c.Send(HttpMethod.Post, url, body);
    public static Task<JsonElement> Put(this HttpClient c, string url, object body) => c.Send(HttpMethod.Put, url, body);
    public static Task<JsonElement> Patch(this HttpClient c, string url, object? body = null) => c.Send(HttpMethod.Patch, url, body);
    public static Task<JsonElement> Delete(this HttpClient c, string url) => c.Send(HttpMethod.Delete, url);

    public static int Id(this JsonElement e) => e.GetProperty("id").GetInt32();
    public static decimal Dec(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();
    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();
    public static JsonElement[] Data(this JsonElement e) => e.GetProperty("data").EnumerateArray().ToArray();
    public static JsonElement[] Items(this JsonElement e, string name = "items") => e.GetProperty(name).EnumerateArray().ToArray();

    /// <summary>A name part no other test uses; its letter keeps it from matching a mobile number in searches.</summary>
    public static string Tag() => "x" + Guid.NewGuid().ToString("N")[..5];

    /// <summary>A mobile number no other test uses.</summary>
    public static string Mobile() => "0912" + Random.Shared.Next(1_000_000, 9_999_999);

    /// <summary>The token of the last link to a public document the SMS or messenger stand-in received.</summary>
    public static async Task<string> LinkTokenAsync(AppFactory app, string document)
    {
        var sent = await app.SentAsync();
        // The regex runs over each message's raw JSON and keeps the last match. If no message has
        // a link, Last throws.
        var match = sent.Select(m => Regex.Match(m.GetRawText(), $"/trading/view/{document}/([A-Za-z0-9_-]+)")).Last(m => m.Success);
        return match.Groups[1].Value;
    }

    public static async Task<bool> ReceivedAsync(AppFactory app, string text) =>
        (await app.SentAsync()).Any(m => m.GetProperty("body").ToString().Contains(text));

    public static async Task<int> ProductAsync(HttpClient c, string tag) =>
        (await c.Post("products", new { name = "محصول " + tag, controlMethod = 1, allowNegativeInventory = false })).Id();

    public static async Task<(int CustomerId, int PersonId)> CustomerAsync(HttpClient c, string tag, string mobile)
    {
        var id = (await c.Post("customers", new { fullName = "مشتری " + tag, mobile })).Id();
        // The customer is found again by searching for its tag, and Single fails if that search
        // returns anything but one row.
        return (id, (await c.Get($"customers?term={tag}")).Data().Single().Int("personId"));
    }

    /// <summary>A shipper (its own source is made with it) and a second source of that shipper.</summary>
    public static async Task<(int ShipperId, int SourceId, int SecondSourceId)> ShipperAsync(HttpClient c, string tag, string mobile)
    {
        // The create answer isn't used for the id; the shipper is looked up by its tag instead.
        await c.Post("shippers", new { fullName = "صاحب بار " + tag, mobile });
        var shipperId = (await c.Get($"shippers?term={tag}")).Data().Single().Id();
        await c.Post($"shippers/{shipperId}/sources", new { title = "مزرعه " + tag, area = 2.5 });
        var sources = (await c.Get($"shippers/{shipperId}/sources")).Data();
        // The shipper's own source is the one whose title doesn't start with the added source's
        // prefix. The second source is matched by its exact title.
        return (shipperId, sources.First(s => !s.GetProperty("title").GetString()!.StartsWith("مزرعه")).Id(), sources.Single(s => s.GetProperty("title").GetString() == "مزرعه " + tag).Id());
    }

    /// <summary>
    /// FirstItem and SecondItem are the ids of the lines titled "الف" and "ب".
    /// </summary>
    public record Cargo(string Tag, string ShipperMobile, int ProductId, int ShipperId, int SourceId, int DriverId, int ManifestId, int FirstItem, int SecondItem);

    /// <summary>A load from a registered driver: 20 × 100 kg from the shipper's source ("الف"), 5 × 30 kg from its second source ("ب").</summary>
    public static async Task<Cargo> ReceiveAsync(HttpClient c, int? product = null)
    {
        var tag = Tag();
        // Passing a product lets several loads share it. Otherwise each load gets a new one.
        var productId = product ?? await ProductAsync(c, tag);
        var shipperMobile = Mobile();
        var (shipperId, sourceId, secondId) = await ShipperAsync(c, tag, shipperMobile);
        // The plate ends with the first two characters of the tag, and the reception below uses
        // the same plate.
        var driverId = (await c.Post("drivers", new { fullName = "راننده " + tag, mobile = Mobile(), plateNumber = "12ب345" + tag[..2], vehicleTypeId = 1 })).Id();
        var manifest = await c.Post("cargo-reception", new
        {
            mode = 2, driverId, vehiclePlate = "12ب345" + tag[..2],
            items = new[]
            {
                new { sourceId, productId, productName = "محصول " + tag, title = "الف", quantity = 20, weight = 100, contractType = 2 },
                new { sourceId = secondId, productId, productName = "محصول " + tag, title = "ب", quantity = 5, weight = 30, contractType = 2 },
            }
        });
        // The manifest is read back to learn the ids of its lines, which are then matched by
        // title.
        var items = (await c.Get($"cargo-reception/{manifest.Id()}")).Items();
        return new Cargo(tag, shipperMobile, productId, shipperId, sourceId, driverId, manifest.Id(),
            items.Single(i => i.GetProperty("title").GetString() == "الف").Id(), items.Single(i => i.GetProperty("title").GetString() == "ب").Id());
    }

    /// <summary>Remaining quantity of each line of a load, by line title.</summary>
    public static async Task<Dictionary<string, decimal>> StockAsync(HttpClient c, Cargo cargo) =>
        (await c.Get($"cargo-inventory?productId={cargo.ProductId}")).Data().Where(i => i.Int("manifestId") == cargo.ManifestId)
            .GroupBy(i => i.GetProperty("title").GetString()!).ToDictionary(g => g.Key, g => g.Sum(i => i.Dec("remainQuantity")));
}
