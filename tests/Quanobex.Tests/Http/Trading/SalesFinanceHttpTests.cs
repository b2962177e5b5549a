/*
 * Drives sales invoices and financial transactions over HTTP on the shared AppFactory instance,
 * using the seeded admin's client. The first test builds an invoice from a fresh load. It follows
 * stock, totals and credit through each save, a payment, a regrading and repricing, lines moved to
 * other invoices, messenger sharing with anonymous public links, and a single-sale draft. The
 * second test records cheques and cash for a new person and changes a cheque's status. It also
 * batches, edits and deletes receipts, then checks the totals against system bank accounts,
 * including one linked to a legacy accounting server.
 */
using static Quanobex.Tests.Http.Trading.TradingApi;

namespace Quanobex.Tests.Http.Trading;

[Collection("app")]
public class SalesFinanceHttpTests(AppFactory app)
{
    [Fact]
    public async Task Sales_invoice_with_payment_sharing_public_documents_and_customer_pricing()
    {
        var c = await app.LoginAsync();
        var cargo = await ReceiveAsync(c);
        var (customerId, _) = await CustomerAsync(c, cargo.Tag, Mobile());
        Assert.NotEmpty((await c.Get("sales-invoices/pos-products")).EnumerateArray());
        // The load's first line is offered for sale.
        Assert.Contains((await c.Get("sales-invoices/available-cargo-items")).Data(), i => i.Int("cargoItemId") == cargo.FirstItem);

        var id = (await c.Post("sales-invoices/draft")).Id();
        var line = new { cargoItemId = cargo.FirstItem, productId = cargo.ProductId, quantity = 4, weight = 20, isNetWeight = true, price = 50_000 };
        await c.Put($"sales-invoices/{id}/sync-draft-items", new[] { line });
        // The draft line sells 4 of الف, so 20 − 4 = 16 are left. It is priced at 50,000 over a
        // net weight of 20.
        Assert.Equal(16m, (await StockAsync(c, cargo))["الف"]);
        await c.Patch($"sales-invoices/{id}/customer?customerId={customerId}");
        var invoice = await c.Get($"sales-invoices/{id}");
        // The total comes from the weight, not the 4 units: 20 × 50,000 = 1,000,000.
        Assert.Equal((customerId, 1_000_000m), (invoice.Int("customerId"), invoice.Dec("totalAmount")));

        // Local helper that returns this manifest's inventory lines in id order, as (remaining
        // quantity, remaining weight) pairs.
        async Task<(decimal, decimal)[]> RemainAsync() => (await c.Get($"cargo-inventory?productId={cargo.ProductId}")).Data()
            .Where(i => i.Int("manifestId") == cargo.ManifestId).OrderBy(i => i.Id()).Select(i => (i.Dec("remainQuantity"), i.Dec("remainWeight"))).ToArray();
        // The POS save with a second line, then with the first line smaller, the second removed, another discount and a worker fee: the stock follows each save.
        var second = new { cargoItemId = cargo.SecondItem, productId = cargo.ProductId, quantity = 2, weight = 12, isNetWeight = true, price = 30_000 };
        await c.Put($"sales-invoices/{id}", new { customerId, status = 3, discount = 10_000, items = new[] { line, second }, payments = Array.Empty<object>() });
        invoice = await c.Get($"sales-invoices/{id}");
        // The second line adds 12 × 30,000 = 360,000, so the total is 1,360,000. With no payments,
        // all of it less the 10,000 discount is credit: 1,350,000. Status 3 is kept.
        Assert.Equal((3, 1_360_000m, 0m, 1_350_000m), (invoice.Int("status"), invoice.Dec("totalAmount"), invoice.Dec("cashAmount"), invoice.Dec("creditAmount")));
        // The load starts at (20, 100) and (5, 30), so the sale leaves (16, 80) and (3, 18).
        Assert.Equal(new[] { (16m, 80m), (3m, 18m) }, await RemainAsync());
        await c.Put($"sales-invoices/{id}", new { customerId, status = 3, discount = 5_000, workerFee = 20_000, items = new[] { line with { quantity = 3, weight = 15 } }, payments = Array.Empty<object>() });
        // Cutting the first line to 3 units and 15 weight, and dropping the second line, returns
        // the stock to (17, 85) and (5, 30).
        Assert.Equal(new[] { (17m, 85m), (5m, 30m) }, await RemainAsync());

        var cashId = (await c.Post("financial-transactions", new { direction = 1, method = 1, amount = 300_000, salesInvoiceId = id })).Id();
        invoice = await c.Get($"sales-invoices/{id}");
        // The total is 15 × 50,000 = 750,000, less the 5,000 discount plus the 20,000 worker fee,
        // which gives 765,000. The 300,000 cash leaves 465,000 of credit and moves the status to
        // 4.
        Assert.Equal((4, 300_000m, 465_000m), (invoice.Int("status"), invoice.Dec("cashAmount"), invoice.Dec("creditAmount")));

        // A line with no grading of its own, from a later load of the same source, takes the source's last grading (TOP 1, FOR XML PATH).
        await c.Post($"cargo-grading/matrix/{cargo.ManifestId}", new { rows = new[] { new { cargoItemId = cargo.FirstItem, score = 9, selectedValues = new Dictionary<int, decimal> { [1] = -2 } } } });
        // A second load from the same source and product: one line titled ج, with 10 units and 50
        // weight. The plate takes its last two characters from the tag.
        var later = await c.Post("cargo-reception", new { mode = 2, driverId = cargo.DriverId, vehiclePlate = "12ب345" + cargo.Tag[..2], items = new[] { new { sourceId = cargo.SourceId, productId = cargo.ProductId, productName = "محصول " + cargo.Tag, title = "ج", quantity = 10, weight = 50, contractType = 2 } } });
        var laterItem = (await c.Get($"cargo-reception/{later.Id()}")).Items().Single().Id();
        var otherId = (await c.Post("sales-invoices/draft")).Id();
        // The later line, 1 unit at 5 weight, goes on a second invoice for the same customer, so
        // it appears in that customer's pricing rows.
        await c.Put($"sales-invoices/{otherId}", new { customerId, status = 3, items = new[] { line with { cargoItemId = laterItem, quantity = 1, weight = 5 } }, payments = Array.Empty<object>() });
        var rows = (await c.Get($"sales-invoices/sale-pricing?customerId={customerId}")).Data();
        var pricing = rows.Single(r => r.Int("cargoItemId") == cargo.FirstItem);
        var inherited = rows.Single(r => r.Int("cargoItemId") == laterItem);
        // The first line carries its own score 9 and the price 50,000.
        Assert.Equal((9m, false, 50_000m), (pricing.Dec("gradingScore"), pricing.GetProperty("isGradingInherited").GetBoolean(), pricing.Dec("currentPrice")));
        // The later line shows the same score, flagged as inherited.
        Assert.Equal((9m, true), (inherited.Dec("gradingScore"), inherited.GetProperty("isGradingInherited").GetBoolean()));
        Assert.Equal(pricing.GetProperty("gradingParameters").GetString(), inherited.GetProperty("gradingParameters").GetString());
        Assert.NotEmpty((await c.Get($"sales-invoices/sale-pricing/pricing-print-list?customerId={customerId}")).Items());
        // Repricing to 52,000 gives 15 × 52,000 − 5,000 + 20,000 = 795,000, and less the 300,000
        // cash that is 495,000.
        await c.Post("sales-invoices/sale-pricing/bulk-update", new { items = new[] { new { documentType = "Invoice", id = pricing.Id(), newPrice = 52_000 } } });
        // The repricing counts the cash payment as paid, not the invoice's own worker-fee and discount transactions.
        Assert.Equal(495_000m, (await c.Get($"sales-invoices/{id}")).Dec("creditAmount"));
        // The other invoice's line moved onto this one: its credit is the final amount less the cash payment alone.
        await c.Put($"sales-invoices/{otherId}", new { customerId, status = 3, items = Array.Empty<object>(), payments = Array.Empty<object>(), assignedCargoItems = new[] { new { cargoItemId = laterItem, targetInvoiceId = id } } });
        // The moved line adds 5 × 50,000 = 250,000, so 795,000 + 250,000 = 1,045,000, and
        // 1,045,000 − 300,000 = 745,000.
        Assert.Equal((1_045_000m, 745_000m), ((invoice = await c.Get($"sales-invoices/{id}")).Dec("finalAmount"), invoice.Dec("creditAmount")));
        // Moved on to the shipper's person, who has no customer yet: the line keeps its total on the person's first invoice.
        var shipperPersonId = (await c.Get($"shippers?term={cargo.Tag}")).Data().Single().Int("personId");
        // A full save of this invoice re-sends its line at 52,000 and the cash payment by id. It
        // also assigns the later line to the shipper's person.
        await c.Put($"sales-invoices/{id}", new { customerId, status = 3, discount = 5_000, workerFee = 20_000, items = new[] { line with { quantity = 3, weight = 15, price = 52_000 } },
            payments = new[] { new { id = cashId, type = 1, amount = 300_000, status = 2 } }, assignedCargoItems = new[] { new { cargoItemId = laterItem, customerPersonId = shipperPersonId } } });
        // That person's invoice holds the 250,000 line alone.
        Assert.Equal(250_000m, (await c.Get($"sales-invoices?customerTerm={cargo.Tag}")).Data().Single(i => i.GetProperty("customerPersonId").GetInt32() == shipperPersonId).Dec("finalAmount"));
        await c.Post($"sales-invoices/{id}/notify-view");

        // Shared through a messenger: the links open the invoice and the day's invoice without logging in.
        var anonymous = app.CreateClient();
        await c.Post($"sales-invoices/{id}/share?provider=eitaa&targetId=9{id}");
        var shared = await anonymous.Get($"public/documents/sales-invoice/{await LinkTokenAsync(app, "sales-invoice")}");
        Assert.Equal(id, shared.GetProperty("invoice").Id());
        var day = invoice.GetProperty("createdAt").GetDateTime().ToString("yyyy-MM-dd");
        await c.Post($"sales-invoices/daily/share?customerId={customerId}&date={day}&provider=eitaa&targetId=9{id}");
        // The day's total matches this invoice's 795,000, because the customer's other invoice had
        // its only line moved off.
        Assert.Equal(795_000m, (await anonymous.Get($"public/documents/daily-invoice/{await LinkTokenAsync(app, "daily-invoice")}")).Dec("finalAmount"));
        // An unknown token is refused with 400.
        Assert.Equal(400, (await anonymous.Call(HttpMethod.Get, "public/documents/sales-invoice/none")).Status);

        // Four lines moved out in one save: two to walk-in names, each on a new invoice with a code of its own, and two onto one deductions invoice of the day.
        var more = await ReceiveAsync(c, cargo.ProductId);
        // A second load of the same product gives four lines in all.
        var moved = new[] { cargo.FirstItem, cargo.SecondItem, more.FirstItem, more.SecondItem };
        var movingId = (await c.Post("sales-invoices/draft")).Id();
        // All four first go on a new invoice, each at 1 unit and 5 weight.
        await c.Put($"sales-invoices/{movingId}", new { customerId, status = 3, items = moved.Select(m => line with { cargoItemId = m, quantity = 1, weight = 5 }), payments = Array.Empty<object>() });
        await c.Put($"sales-invoices/{movingId}", new { customerId, status = 3, items = Array.Empty<object>(), payments = Array.Empty<object>(),
            assignedCargoItems = moved[..2].Select((m, i) => new { cargoItemId = m, temporaryCustomerName = $"{cargo.Tag}-گذری-{i}" }), movedToDeductionsCargoItemIds = moved[2..] });
        // Searching the walk-in names finds two distinct invoice codes, one per name.
        Assert.Equal(2, (await c.Get($"sales-invoices?customerTerm={cargo.Tag}-گذری")).Data().Select(i => i.GetProperty("invoiceCode").GetString()).Distinct().Count());
        var deductions = Assert.Single((await c.Get("sales-invoices?customerTerm=کسورات")).Data());
        // The deductions invoice holds exactly the last two lines, compared after sorting.
        Assert.Equal(moved[2..].Order(), (await c.Get($"sales-invoices/{deductions.Id()}")).Items().Select(i => i.Int("cargoItemId")).Order());

        var single = await c.Post("sales-invoices/draft?isSingleSale=true");
        Assert.True(single.GetProperty("isSingleSale").GetBoolean());
        await c.Delete($"sales-invoices/{single.Id()}");
        // Once deleted, the single-sale draft no longer appears in the invoice list.
        Assert.DoesNotContain((await c.Get("sales-invoices")).Data(), i => i.Id() == single.Id());
    }

    [Fact]
    public async Task Financial_transactions_cheque_status_daily_report_and_system_bank_accounts()
    {
        var c = await app.LoginAsync();
        // A fresh tag names this test's person, bank account and cheque numbers, so the filters
        // below find only this test's rows.
        var tag = Tag();
        var (_, personId) = await CustomerAsync(c, tag, Mobile());
        await c.Post("system-bank-accounts", new { bankId = 3, title = "بانک " + tag, accountNumber = tag, hasPos = true });
        var bankId = (await c.Get($"system-bank-accounts?title={tag}")).Data().Single().Id();
        await c.Put($"system-bank-accounts/{bankId}", new { bankId = 3, title = "بانک " + tag, accountNumber = tag, branchName = "مرکزی" });
        // The account is created with a POS flag, found by title, then updated with a branch name
        // that the list then shows.
        Assert.Equal("مرکزی", (await c.Get($"system-bank-accounts?title={tag}")).Data().Single().GetProperty("branchName").GetString());

        var cheque = (await c.Post("financial-transactions", new { direction = 1, method = 4, amount = 5_000_000, personId, chequeNumber = tag, chequeBankName = "ملی", chequeDueDate = "2027-01-14" })).Id();
        // A received cheque (direction 1, method 4) starts at cheque status 1.
        Assert.Equal(1, (await c.Get($"financial-transactions/{cheque}")).Int("chequeStatus"));
        // The unsettled received cheque is offered in the available-cheques lookup.
        Assert.Contains((await c.Get($"lookups/available-cheques?term={tag}")).EnumerateArray(), x => x.Id() == cheque);
        // Moves the cheque to status 4 with a settlement date and this account; its 5,000,000 is
        // part of the balance checked below.
        await c.Patch($"financial-transactions/{cheque}/cheque-status", new { status = 4, settlementDate = "2026-12-14", systemBankAccountId = bankId });
        var passed = await c.Get($"financial-transactions/{cheque}");
        Assert.Equal(4, passed.Int("chequeStatus"));

        // The batch creates cash receipts of 1,000 and 2,000 and returns their ids.
        var ids = (await c.Post("financial-transactions/batch", new[] { new { direction = 1, method = 1, amount = 1000, personId }, new { direction = 1, method = 1, amount = 2000, personId } }))
            .GetProperty("ids").EnumerateArray().Select(x => x.GetInt32()).ToArray();
        // The first receipt becomes 1,500 and is tied to the bank account; the second is deleted
        // below.
        await c.Put($"financial-transactions/{ids[0]}", new { direction = 1, method = 1, amount = 1500, personId, systemBankAccountId = bankId });
        await c.Patch($"financial-transactions/{ids[0]}/documents", new[] { "/uploads/receipt.jpg" });
        Assert.Equal(1500m, (await c.Get($"financial-transactions/{ids[0]}")).Dec("amount"));
        await c.Delete($"financial-transactions/{ids[1]}");
        // Only the cheque and the edited receipt remain for the person, compared after sorting by
        // id.
        Assert.Equal(new[] { cheque, ids[0] }, (await c.Get($"financial-transactions?personId={personId}")).Data().Select(t => t.Id()).Order());
        // A payment needs a counterparty: person id 0 means none was chosen.
        Assert.Equal(400, (await c.Call(HttpMethod.Post, "financial-transactions", new { direction = 2, method = 1, amount = 1000, personId = 0 })).Status);
        // A cheque received and spent on: the effective total leaves the spend out, as the receipt and payment totals do.
        var spent = (await c.Post("financial-transactions", new { direction = 1, method = 4, amount = 700_000, personId, chequeNumber = tag + "2", chequeBankName = "ملی", chequeDueDate = "2027-01-14" })).Id();
        // A payment (direction 2, method 5) spends the 700,000 cheque through sourceTransactionId.
        await c.Post("financial-transactions", new { direction = 2, method = 5, amount = 700_000, personId, sourceTransactionId = spent, chequeNumber = tag + "2", chequeDueDate = "2027-01-14", chequeIssuerNationalCode = "0012345678" });
        var list = await c.Get($"financial-transactions?personId={personId}");
        // Receipts are 5,000,000 + 1,500 + 700,000 = 5,701,500. The spend counts toward neither
        // the payments nor the effective total.
        Assert.Equal((5_701_500m, 0m, 5_701_500m), (list.Dec("totalReceiptAmount"), list.Dec("totalPaymentAmount"), list.Dec("totalEffectiveAmount")));

        var day = passed.GetProperty("transactionDate").GetDateTime().ToString("yyyy-MM-dd");
        // Only a lower bound, because the collection's other tests post transactions into the same
        // shared app on the same day.
        Assert.True((await c.Get($"financial-transactions/daily-report?date={day}")).Dec("totalCheque") >= 5_000_000);
        // The passed cheque and the edited receipt belong to this account: 5,000,000 + 1,500 =
        // 5,001,500.
        Assert.Equal(5_001_500m, (await c.Get($"system-bank-accounts/balances?title={tag}")).Data().Single().Dec("balance"));
        // The reconciliation key is Local_ followed by the transaction id.
        await c.Patch("system-bank-accounts/toggle-reconciliation", new { uid = $"Local_{ids[0]}", accountId = bankId, isReconciled = true });

        // An account linked to the legacy accounting server sends the balance and statement there.
        await c.Post("system-bank-accounts", new { bankId = 4, title = "قدیمی " + tag, legacyId = 900 });
        // The balance request for that legacy id ends in 500.
        Assert.Equal(500, (await c.Call(HttpMethod.Get, "system-bank-accounts/balances?legacyId=900")).Status);
        // A statement request with no parameters ends in 400.
        Assert.Equal(400, (await c.Call(HttpMethod.Get, "system-bank-accounts/statement")).Status);
        // The legacy account is found by its legacy id and deleted.
        await c.Delete($"system-bank-accounts/{(await c.Get("system-bank-accounts?legacyId=900")).Data().Single().Id()}");
        // Deleting this test's own account fails with 500, and the account stays listed.
        Assert.Equal(500, (await c.Call(HttpMethod.Delete, $"system-bank-accounts/{bankId}")).Status);
        Assert.Equal(bankId, (await c.Get($"system-bank-accounts?title={tag}")).Data().Single().Id());
    }
}
