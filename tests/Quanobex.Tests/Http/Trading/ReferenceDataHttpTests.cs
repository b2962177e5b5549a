/*
 * Exercises the Trading module's endpoints as the logged-in admin through the helpers of
 * TradingApi: seeded lookups and settings, products, shippers and their sources, customers,
 * templates, drivers, freight payments, persons, bank accounts and messenger contacts. Each test
 * makes a tag and puts it in the names and search terms it creates, so term-filtered counts count
 * only this test's rows in the shared database.
 */
using static Quanobex.Tests.Http.Trading.TradingApi;

namespace Quanobex.Tests.Http.Trading;

/// <summary>Lookups, settings and the reference data of Trading through the program's endpoints.</summary>
[Collection("app")]
public class ReferenceDataHttpTests(AppFactory app)
{
    [Fact]
    public async Task Lookups_settings_products_customers_shippers_and_templates()
    {
        var c = await app.LoginAsync();
        var tag = Tag();

        // Each of these lookups must return seeded rows before the test adds anything.
        foreach (var lookup in new[] { "products", "packaging-types", "banks", "vehicle-types", "warehouse-items", "transaction-types", "transaction-fee-rules", "customer-categories", "invoice-assignees" })
            Assert.NotEmpty((await c.Get("lookups/" + lookup)).EnumerateArray());
        Assert.Equal(4, (await c.Get("settings/system")).Int("pricingMode"));
        Assert.Equal(6, (await c.Get("settings/drivers")).Int("freightPaymentDraftValidityHours"));
        Assert.Equal(1, (await c.Get("products/default-pos")).Id());
        Assert.Equal(2, (await c.Get("products/default-single-sale")).Id());

        var productId = await ProductAsync(c, tag);
        await c.Put($"products/{productId}", new { name = "گوجه " + tag, controlMethod = 1, sortOrder = 3 });
        Assert.Equal("گوجه " + tag, (await c.Get($"products/{productId}")).GetProperty("name").GetString());
        var spare = await ProductAsync(c, tag + "b");
        await c.Delete($"products/{spare}");
        // After the spare is deleted, the lookup by the tag finds only the first product.
        Assert.Single((await c.Get($"lookups/products?term={tag}")).EnumerateArray());

        // Gives the shipper's id and the ids of two of its sources, used below as the permanent
        // and the temporary shipper source.
        var (shipperId, sourceId, secondId) = await ShipperAsync(c, tag, Mobile());
        await c.Put($"shippers/{shipperId}", new { fullName = "صاحب بار " + tag, mobile = "09120000000", defaultContractType = 2 });
        Assert.Equal("09120000000", (await c.Get($"shippers/{shipperId}")).GetProperty("mobile").GetString());
        await c.Put($"shippers/sources/{secondId}", new { title = "مزرعه " + tag, area = 3 });
        await c.Post($"shippers/sources/{secondId}/products/{productId}");
        Assert.Equal(productId, (await c.Get($"shippers/sources/{secondId}/products")).Data().Single().Int("productId"));
        // The lookup by the tag lists two entries for this one shipper.
        Assert.Equal(2, (await c.Get($"lookups/shippers-and-sources?term={tag}")).GetArrayLength());
        // A second shipper of the same name is listed beside the first, with its own source.
        await c.Post("shippers", new { fullName = "صاحب بار " + tag, mobile = Mobile() });
        // A second shipper with the same full name adds a third entry instead of merging with the
        // first.
        Assert.Equal(3, (await c.Get($"lookups/shippers-and-sources?term={tag}")).GetArrayLength());
        Assert.Equal(3, (await c.Get($"lookups/financial-parties?term={tag}")).GetArrayLength());

        var (customerId, _) = await CustomerAsync(c, tag, Mobile());
        await c.Put($"customers/{customerId}", new { fullName = "مشتری " + tag, mobile = "09121111112", alias = tag });
        await c.Patch($"customers/{customerId}/category?categoryId=2");
        await c.Patch($"customers/{customerId}/type?type=3");
        var customer = await c.Get($"customers/{customerId}");
        // Comparing one tuple checks the category, the type and the changed mobile together.
        Assert.Equal((2, 3, "09121111112"), (customer.Int("categoryId"), customer.Int("type"), customer.GetProperty("mobile").GetString()));
        await c.Post($"customers/{customerId}/shippers", new { shipperSourceId = sourceId, groupId = 1 });
        Assert.Equal(sourceId, (await c.Get($"customers/{customerId}/shippers")).Data().Single().Int("sourceId"));
        Assert.Single((await c.Get($"lookups/customers-by-alias?term={tag}")).EnumerateArray());

        // The mode 2 template query must return a single template, and that template must have two
        // items.
        var template = (await c.Get("reception-templates?mode=2")).EnumerateArray().Single();
        Assert.Equal(2, template.Items().Length);
    }

    [Fact]
    public async Task Driver_shippers_temporary_list_and_freight_payment_from_draft_to_payment()
    {
        var c = await app.LoginAsync();
        var tag = Tag();
        var (_, sourceId, secondId) = await ShipperAsync(c, tag, Mobile());
        var driverMobile = Mobile();
        var driverId = (await c.Post("drivers", new { fullName = "راننده " + tag, mobile = driverMobile, plateNumber = "22ج333" })).Id();
        await c.Post($"drivers/{driverId}/shippers/{sourceId}");
        // Assigned permanently, the first source is the driver's only active shipper.
        Assert.Equal(sourceId, (await c.Get($"drivers/{driverId}/active-shippers")).EnumerateArray().Single().Int("sourceId"));
        await c.Post($"drivers/{driverId}/temporary-shippers", new { shipperSourceIds = new[] { secondId } });
        // With a temporary list set, the active shippers list returns only the temporary source,
        // no longer the permanent one.
        Assert.Equal(secondId, (await c.Get($"drivers/{driverId}/active-shippers")).EnumerateArray().Single().Int("sourceId"));

        await c.Post("system-bank-accounts", new { bankId = 3, title = "صندوق " + tag, accountNumber = tag });
        var bankId = (await c.Get($"system-bank-accounts?title={tag}")).Data().Single().Id();
        var id = (await c.Post("drivers/freight-payments/draft", new { driverId, shipperSourceIds = new[] { secondId } })).Id();
        var itemId = (await c.Get($"drivers/freight-payments/{id}")).Items().Single().Id();
        var items = new { items = new[] { new { id = itemId, shipperSourceId = secondId, requestedAmount = 500_000, approvedAmount = 450_000 } } };

        // Approving a draft that has not been submitted answers 400; the order must be submit,
        // approve, then pay.
        Assert.Equal(400, (await c.Call(HttpMethod.Post, $"drivers/freight-payments/{id}/approve", items)).Status);
        await c.Post($"drivers/freight-payments/{id}/submit", items);
        await c.Post($"drivers/freight-payments/{id}/approve", items);
        await c.Post($"drivers/freight-payments/{id}/pay", new { systemBankAccountId = bankId });
        Assert.Equal(4, (await c.Get($"drivers/freight-payments/{id}")).Int("status"));
        var payment = (await c.Get($"financial-transactions?systemBankAccountId={bankId}")).Data().Single();
        // Paying writes one transaction on the chosen bank account for the approved 450,000, not
        // the requested 500,000, with direction 2.
        Assert.Equal((450_000m, 2), (payment.Dec("amount"), payment.Int("direction")));

        // The approval SMS carries the driver's link to the public document.
        var token = await LinkTokenAsync(app, "freight-payment");
        var anonymous = app.CreateClient();
        Assert.Equal(450_000m, (await anonymous.Get($"public/documents/freight-payment/{token}")).Dec("totalApproved"));
        // Changing the token's last character to x makes the public document endpoint answer 400.
        Assert.Equal(400, (await anonymous.Call(HttpMethod.Get, $"public/documents/freight-payment/{token[..^1]}x")).Status);
    }

    [Fact]
    public async Task Persons_bank_accounts_and_messenger_contacts()
    {
        var c = await app.LoginAsync();
        var tag = Tag();
        var (_, personId) = await CustomerAsync(c, tag, Mobile());
        // "9" and nine random digits make a ten-digit national code.
        var nationalCode = "9" + Random.Shared.Next(100_000_000, 999_999_999);
        await c.Patch($"persons/{personId}/national-code", new { nationalCode });
        Assert.True((await c.Get("persons/legacy/0/unsynced-balance-diff")).TryGetProperty("diff", out _));

        await c.Post($"person-bank-accounts/person/{personId}", new { bankId = 3, accountNumber = "111", cardNumber = "6104337000000000", iban = "IR000000000000000000000001", isDefault = true });
        var accountId = (await c.Get($"person-bank-accounts/person/{personId}")).Data().Single().Id();
        await c.Put($"person-bank-accounts/{accountId}", new { bankId = 4, accountNumber = "112", cardNumber = "6104337000000000", iban = "IR000000000000000000000001", isDefault = true });
        Assert.Equal("112", (await c.Get($"person-bank-accounts/person/{personId}")).Data().Single().GetProperty("accountNumber").GetString());
        await c.Delete($"person-bank-accounts/{accountId}");
        Assert.Empty((await c.Get($"person-bank-accounts/person/{personId}")).Data());

        // A contact is made when the person starts the bot with their link; the bot confirms it.
        foreach (var (provider, chatId) in new[] { ("bale", "7" + personId), ("eitaa", "8" + personId) })
            await c.Post($"/api/webhooks/messenger/{provider}", new { message = new { text = $"/start Person_{personId}", chat = new { id = long.Parse(chatId) } } });
        var contacts = (await c.Get($"person-messengers/person/{personId}")).EnumerateArray().ToArray();
        // Sorted by provider name, bale, the first contact made, is the default and eitaa is not.
        Assert.Equal(new[] { true, false }, contacts.OrderBy(m => m.GetProperty("provider").GetString()).Select(m => m.GetProperty("isDefault").GetBoolean()));
        // The outside-services log must hold a bale message to the chat id 7 followed by the
        // person's id.
        Assert.Contains(await app.SentAsync(), m => m.GetProperty("kind").GetString() == "bale" && m.GetProperty("body").ToString().Contains("7" + personId));

        var eitaa = contacts.Single(m => m.GetProperty("provider").GetString() == "eitaa").Id();
        await c.Patch($"person-messengers/{eitaa}/set-default");
        await c.Delete($"person-messengers/{contacts.Single(m => m.Id() != eitaa).Id()}");
        var left = (await c.Get($"person-messengers/person/{personId}")).EnumerateArray().Single();
        // After eitaa is made default and the bale contact is deleted, the single remaining
        // contact is still the default.
        Assert.True(left.GetProperty("isDefault").GetBoolean());
        Assert.Single((await c.Get($"lookups/person-messengers/{personId}")).EnumerateArray());
    }
}
