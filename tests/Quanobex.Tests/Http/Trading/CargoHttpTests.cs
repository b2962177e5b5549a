/*
 * Exercises the cargo workflow over HTTP on the shared AppFactory instance. Each test logs in as
 * the seeded admin and receives a fresh load through ReceiveAsync. It then drives reception,
 * grading, inventory, dispatch or a location transfer, checking the remaining stock with
 * StockAsync after each step that moves it. The load's two lines, titled الف and ب, start at 20
 * and 5 units, so each stock assertion is that starting point less what the step holds. Because
 * the collection shares one app and its databases, checks pick out this load's manifest, items and
 * driver by id rather than relying on list totals.
 */
using static Quanobex.Tests.Http.Trading.TradingApi;

namespace Quanobex.Tests.Http.Trading;

/// <summary>A load from reception through grading, inventory, dispatch and a transfer to another location.</summary>
[Collection("app")]
public class CargoHttpTests(AppFactory app)
{
    [Fact]
    public async Task Reception_grading_inventory_and_reception_dashboard()
    {
        var c = await app.LoginAsync();
        // The seeded product 1 has grading parameters, so its lines come into the grading matrix.
        var cargo = await ReceiveAsync(c, 1);
        var manifest = await c.Get($"cargo-reception/{cargo.ManifestId}");
        // The manifest's lines add up to 25 units (20 + 5) and 130 in weight.
        Assert.Equal((25m, 130m), (manifest.Items().Sum(i => i.Dec("quantity")), manifest.Items().Sum(i => i.Dec("weight"))));
        Assert.Equal(cargo.DriverId, manifest.Int("driverId"));
        await c.Patch($"cargo-reception/{cargo.ManifestId}/freight", new { driverPayCashAmount = 100_000, laborCost = 20_000, freightDescription = "کرایه" });
        // Freight is the driver's cash pay plus labor: 100,000 + 20,000 = 120,000.
        Assert.Equal(120_000m, (await c.Get($"cargo-reception/{cargo.ManifestId}")).Dec("freightAmount"));
        await c.Post($"cargo-reception/{cargo.ManifestId}/increment-print");
        // excludeManifestId=0 leaves no manifest out, so the reception just made counts and the
        // driver's last reception is under an hour old.
        Assert.True((await c.Get($"cargo-reception/driver/{cargo.DriverId}/last-reception-hours-ago?excludeManifestId=0")).Dec("hoursAgo") < 1);

        // Grading: the matrix has a row per line; completing it texts the shippers their grades.
        var rows = (await c.Get($"cargo-grading/matrix/{cargo.ManifestId}")).Items("rows");
        // One row per line of the load, so two.
        Assert.Equal(2, rows.Length);
        // Every row gets score 8 and the value -2 for grading parameter 1; saving the matrix marks
        // the manifest graded, which the next lines check.
        await c.Post($"cargo-grading/matrix/{cargo.ManifestId}", new { rows = rows.Select(r => new { cargoItemId = r.Int("cargoItemId"), score = 8, selectedValues = new Dictionary<int, decimal> { [1] = -2 } }) });
        Assert.All((await c.Get($"cargo-grading/matrix/{cargo.ManifestId}")).Items("rows"), r => Assert.Equal(8m, r.Dec("score")));
        Assert.True((await c.Get($"cargo-reception?page=1&pageSize=100")).Data().Single(m => m.Id() == cargo.ManifestId).GetProperty("isGraded").GetBoolean());
        Assert.True(await ReceivedAsync(app, cargo.ShipperMobile[1..]));

        // Inventory: the two lines, a price set on one, the other closed and reopened.
        Assert.Equal(new Dictionary<string, decimal> { ["الف"] = 20, ["ب"] = 5 }, await StockAsync(c, cargo));
        // Only the first line is priced: default 50,000 within 45,000 to 55,000. It is checked
        // after the toggles, which touch only the second line.
        await c.Post("cargo-inventory/set-prices", new { cargoItemIds = new[] { cargo.FirstItem }, defaultPrice = 50_000, minPrice = 45_000, maxPrice = 55_000 });
        // The same toggle runs twice: the first call closes the second line and the second call
        // reopens it, so the expected flags go true, then false.
        foreach (var expected in new[] { true, false })
        {
            await c.Patch($"cargo-inventory/{cargo.SecondItem}/toggle-status");
            Assert.Equal(expected, (await c.Get($"cargo-inventory?productId={cargo.ProductId}")).Data().Single(i => i.Id() == cargo.SecondItem).GetProperty("isClosed").GetBoolean());
        }
        Assert.Equal(50_000m, (await c.Get($"cargo-inventory?productId={cargo.ProductId}")).Data().Single(i => i.Id() == cargo.FirstItem).Dec("defaultPrice"));
        Assert.Contains((await c.Get("cargo-inventory/daily-aggregated")).EnumerateArray(), p => p.Int("productId") == cargo.ProductId);
        // Both the day's per-product aggregate and the print list include this load.
        Assert.Contains((await c.Get("cargo-inventory/print-list")).EnumerateArray(), i => i.Id() == cargo.FirstItem);

        // The dashboard is asked for the manifest's own creation day, as yyyy-MM-dd, so the check
        // holds on whatever date the test runs.
        var day = manifest.GetProperty("createdAt").GetDateTime().ToString("yyyy-MM-dd");
        var card = (await c.Get($"dashboards/reception?date={day}")).Items("cards").Single(k => k.Int("manifestId") == cargo.ManifestId);
        // Neither line is closed at the end of the inventory steps, so both show as open items.
        Assert.Equal(2, card.Items("openItems").Length);
    }

    [Fact]
    public async Task Dispatch_of_part_of_the_stock_through_finalize_and_revert()
    {
        var c = await app.LoginAsync();
        var cargo = await ReceiveAsync(c);
        var mobile = Mobile();
        // A customer tied to this load's tag and a fresh mobile, which the waybill text is later
        // checked against.
        var (customerId, _) = await CustomerAsync(c, cargo.Tag, mobile);

        var dispatch = await c.Post("cargo-dispatches/draft", new { customerId, items = new[] { new { cargoItemId = cargo.FirstItem, requestedQuantity = 12 } } });
        var id = dispatch.Id();
        await c.Post($"cargo-dispatches/{id}/add-items", new[] { new { cargoItemId = cargo.SecondItem, requestedQuantity = 2 } });
        // The draft holds what it requests, 12 of الف and 2 of ب, leaving 20 − 12 = 8 and 5 − 2 =
        // 3.
        Assert.Equal(new Dictionary<string, decimal> { ["الف"] = 8, ["ب"] = 3 }, await StockAsync(c, cargo));

        var lines = (await c.Get($"cargo-dispatches/{id}")).Items();
        // Finalizing sends 10 of الف where 12 was requested, and 2 of ب. The same body serves
        // save-progress, finalize and update-finalized.
        var finalize = new
        {
            driverId = cargo.DriverId, vehiclePlate = "12ب34567", freightAmount = 200_000,
            items = lines.Select(l => new { dispatchItemId = l.Id(), actualQuantity = l.Int("cargoItemId") == cargo.FirstItem ? 10 : 2, actualWeight = 10 })
        };
        await c.Post($"cargo-dispatches/{id}/save-progress", finalize);
        await c.Post($"cargo-dispatches/{id}/increment-draft-print");
        await c.Post($"cargo-dispatches/{id}/finalize", finalize);
        var finalized = await c.Get($"cargo-dispatches/{id}");
        // Status 2 after finalize, and one draft print from the single increment before it.
        Assert.Equal((2, 1), (finalized.Int("status"), finalized.Int("draftPrintCount")));
        // Stock now follows the actual quantities: الف is 20 − 10 = 10, and ب stays at 5 − 2 = 3.
        Assert.Equal(new Dictionary<string, decimal> { ["الف"] = 10, ["ب"] = 3 }, await StockAsync(c, cargo));
        Assert.Contains((await c.Get("cargo-dispatches/daily-finalized-report")).EnumerateArray(), r => r.GetProperty("dispatchCode").GetString() == dispatch.GetProperty("dispatchCode").GetString());
        Assert.Contains((await c.Get("dashboards/dispatch")).Items("receptionVehicles"), v => v.Int("driverId") == cargo.DriverId);

        // Finalizing texts the customer the waybill link, which opens without logging in.
        Assert.True(await ReceivedAsync(app, mobile[1..]));
        // A client from app.CreateClient carries no bearer token, so the public document route is
        // reached without logging in.
        var waybill = await app.CreateClient().Get($"public/documents/cargo-dispatch/{await LinkTokenAsync(app, "cargo-dispatch")}");
        Assert.Equal(id, waybill.GetProperty("dispatch").Id());

        await c.Patch($"cargo-dispatches/{id}/update-finalized", finalize);
        await c.Post($"cargo-dispatches/{id}/revert-to-draft");
        // Reverting the finalized dispatch brings it back to status 1, the draft.
        Assert.Equal(1, (await c.Get($"cargo-dispatches/{id}")).Int("status"));
        await c.Delete($"cargo-dispatches/{id}");
        // The deleted dispatch is still readable, with status 3.
        Assert.Equal(3, (await c.Get($"cargo-dispatches/{id}")).Int("status"));
        // Deleting it gives back all it held, so the stock is 20 and 5 again.
        Assert.Equal(new Dictionary<string, decimal> { ["الف"] = 20, ["ب"] = 5 }, await StockAsync(c, cargo));
        await c.Post($"cargo-dispatches/{id}/restore-draft");
        // Restoring the draft holds the finalized 10 and 2 again, not the 12 and 2 first
        // requested, so the stock returns to 10 and 3.
        Assert.Equal(new Dictionary<string, decimal> { ["الف"] = 10, ["ب"] = 3 }, await StockAsync(c, cargo));
    }

    [Fact]
    public async Task Location_transfer_through_receive_and_moving_a_line_to_another_shipper()
    {
        var c = await app.LoginAsync();
        var cargo = await ReceiveAsync(c);
        await c.Post("location-transfers/sources", new { locationId = 2, shipperSourceId = cargo.SourceId, groupId = 1 });
        var source = (await c.Get("location-transfers/sources")).Data().Single(s => s.Int("shipperSourceId") == cargo.SourceId);
        // A transfer source mapping for location 2 is added, found again by this load's source and
        // deleted.
        await c.Delete($"location-transfers/sources/{source.Id()}");

        var id = (await c.Post("location-transfers/draft", new { destinationLocationId = 2, items = new[] { new { cargoItemId = cargo.FirstItem, requestedQuantity = 8 } } })).Id();
        // 8 of الف and 1 of ب go to location 2.
        await c.Post($"location-transfers/{id}/add-items", new[] { new { cargoItemId = cargo.SecondItem, requestedQuantity = 1 } });
        var lines = (await c.Get($"location-transfers/{id}")).Items();
        // Each line is finalized with its sent quantity as the actual quantity.
        await c.Post($"location-transfers/{id}/finalize", new { driverId = cargo.DriverId, items = lines.Select(l => new { id = l.Id(), actualQuantity = l.Dec("sentQuantity") }) });
        Assert.Equal(2, (await c.Get($"location-transfers/{id}")).Int("status"));
        // This leaves 20 − 8 = 12 and 5 − 1 = 4 at the source.
        Assert.Equal(new Dictionary<string, decimal> { ["الف"] = 12, ["ب"] = 4 }, await StockAsync(c, cargo));

        // The eight come in whole and the one-unit line is left out of the receipt: a discrepancy all the same.
        await c.Post($"location-transfers/{id}/receive", new { items = lines.Where(l => l.Dec("sentQuantity") == 8).Select(l => new { id = l.Id(), receivedQuantity = 8 }) });
        var received = await c.Get($"location-transfers/{id}");
        // Status 4 follows the partial receipt, and the received line shows 8.
        Assert.Equal((4, 8m), (received.Int("status"), received.Items().Single(l => l.Dec("sentQuantity") == 8).Dec("receivedQuantity")));
        // Inventory lines with a non-null locationTransferId are the ones received at the
        // destination; together they hold the 8 received units.
        var destination = (await c.Get($"cargo-inventory?productId={cargo.ProductId}")).Data().Where(i => i.TryGetProperty("locationTransferId", out var t) && t.ValueKind != System.Text.Json.JsonValueKind.Null);
        Assert.Equal(8m, destination.Sum(i => i.Dec("remainQuantity")));

        await c.Post($"cargo-reception/{cargo.ManifestId}/move-item", new { cargoItemId = cargo.SecondItem, newSourceId = cargo.SourceId });
        // After the move, the manifest lists a single line.
        Assert.Single((await c.Get($"cargo-reception/{cargo.ManifestId}")).Items());
    }
}
