/*
 * Drives one warehouse flow over HTTP with the logged-in client from the shared app fixture. An
 * item is created, found by its tag and edited, then stocked by an inbound of 100 units, and 10 of
 * them are issued to a shipper's source. The issue is then linked to an advance contract. Each
 * step reads its ids back from earlier responses or GETs, so the calls must run in this order.
 * Tag, Mobile, ShipperAsync and ReceivedAsync come from the statically imported TradingApi.
 */
using static Quanobex.Tests.Http.Trading.TradingApi;

namespace Quanobex.Tests.Http.Trading;

[Collection("app")]
public class WarehouseHttpTests(AppFactory app)
{
    [Fact]
    public async Task Warehouse_items_inbound_issue_and_advance_contracts()
    {
        var c = await app.LoginAsync();
        var tag = Tag();
        var shipperMobile = Mobile();
        var (shipperId, sourceId, _) = await ShipperAsync(c, tag, shipperMobile);

        await c.Post("warehouse-items", new { title = "جعبه " + tag, unitName = "عدد" });
        // Apps in the same xUnit collection share one fixture, so other tests may add items too;
        // filtering by this test's tag narrows the search so that Single finds just this item.
        var itemId = (await c.Get($"warehouse-items?term={tag}")).Data().Single().Id();
        await c.Put($"warehouse-items/{itemId}", new { title = "جعبه " + tag, unitName = "عدد", vendorTitle = "نجاری" });
        Assert.Equal("نجاری", (await c.Get($"warehouse-items/{itemId}")).GetProperty("vendorTitle").GetString());

        var inbound = await c.Post("warehouse-inbounds", new { driverName = "راننده", vehiclePlate = "11ج111", items = new[] { new { warehouseItemId = itemId, quantity = 100, purchasePrice = 20_000, defaultSalePrice = 25_000 } } });
        Assert.Equal(100m, (await c.Get($"warehouse-inbounds/{inbound.Id()}")).Items().Single().Dec("quantity"));
        await c.Patch($"warehouse-inbounds/{inbound.Id()}/documents", new[] { "/uploads/inbound.jpg" });
        var available = (await c.Get($"warehouse-inbounds/available-items?warehouseItemId={itemId}")).EnumerateArray().Single();

        // Issuing takes from the inbound line and texts the shipper the source belongs to.
        var issue = await c.Post("warehouse-issues", new
        {
            sourceId, receiverName = "گیرنده", receiverMobile = Mobile(), itemId, warehouseInboundItemId = available.Int("inboundItemId"), amount = 10, price = 25_000, lineTotal = 250_000
        });
        // The inbound line held 100 units and the issue took 10 of them, leaving 90; the issue's
        // line total was 10 × 25,000 = 250,000.
        Assert.Equal(90m, (await c.Get($"warehouse-inbounds/available-items?warehouseItemId={itemId}")).EnumerateArray().Single().Dec("remainQuantity"));
        var issueId = (await c.Get($"warehouse-issues?issueCode={issue.GetProperty("issueCode").GetString()}")).Data().Single().Id();
        await c.Post($"warehouse-issues/{issueId}/increment-print");
        Assert.Equal(1, (await c.Get($"warehouse-issues/{issueId}")).Int("printCount"));
        // This checks that a text reached the shipper registered by ShipperAsync; the mobile
        // number is passed without its first character.
        Assert.True(await ReceivedAsync(app, shipperMobile[1..]));

        // The total matches quantity times unit price plus the commission: 10 × 25,000 = 250,000,
        // and 10% of that adds 25,000, giving 275,000.
        var contract = new
        {
            vendorName = "فروشنده", vendorNationalCode = "0000000000", shipperId, greenhouseCount = 2, greenhouseArea = 1.5, type = 1, quantity = 10,
            unitPrice = 25_000, commissionPercentage = 10, totalAmount = 275_000, guaranteeDescription = "چک ضمانت", startDate = "2026-12-14", endDate = "2027-06-14", status = 1
        };
        var contractId = (await c.Post("advance-contracts", contract)).Id();
        // A with expression on the anonymous object copies every field and changes only
        // greenhouseCount, so the PUT resends the rest unchanged.
        await c.Put($"advance-contracts/{contractId}", contract with { greenhouseCount = 3 });
        await c.Patch($"advance-contracts/{contractId}/documents", new[] { "/uploads/contract.pdf" });
        await c.Patch($"advance-contracts/{contractId}/status?statusId=2");
        Assert.Equal(2, (await c.Get($"advance-contracts/{contractId}")).Int("status"));
        await c.Patch($"advance-contracts/{contractId}/link-warehouse/{issueId}");
        var linked = await c.Get($"advance-contracts/{contractId}");
        // The status was 2 before the link and is 3 after it. The PUT's greenhouseCount of 3 held,
        // and the one PATCHed document is listed.
        Assert.Equal((3, 3, 1), (linked.Int("status"), linked.Int("greenhouseCount"), linked.Items("documentUrls").Length));
        Assert.Single((await c.Get($"advance-contracts?shipperId={shipperId}")).Data());
    }
}
