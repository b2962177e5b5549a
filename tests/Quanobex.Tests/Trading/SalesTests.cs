/*
 * Runs the sales invoice and financial transaction services against a module host that carries the
 * Identity module, the trading registrations and data protection. Each test opens its own scope
 * and resolves the services from it. Stock tests first receive cargo through
 * ReceptionTests.ReceiveAsync, switch on real-time reservation, and then read the received cargo
 * line again after each service call. Database checks read untracked, so they see what the
 * services wrote rather than entities the scope already holds.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Tests.Common;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Tests.Trading;

/// <summary>Sales invoices, cheques and public document tokens through the services on the stand-in.</summary>
public class SalesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own host.
    /// Data protection is added because the daily invoice link token is protected through
    /// IDataProtectionProvider.
    /// </summary>
    private readonly ModuleTestHost _host = new(new IModule[] { new Quanobex.Identity.Module.IdentityModuleDefinition(), new TradingTestServices() },
        services: s => s.AddDataProtection());

    /// <summary>
    /// xUnit calls Dispose after each test, which releases that test's host.
    /// </summary>
    public void Dispose() => _host.Dispose();

    /// <summary>
    /// AsNoTracking makes every call query the database, so RemainQuantity reflects the latest
    /// reservation instead of an entity already tracked in the scope. FirstAsync throws if no line
    /// has that title.
    /// </summary>
    private static async Task<CargoItem> FirstLineAsync(IServiceProvider sp) =>
        await sp.GetRequiredService<TradingDbContext>().CargoItems.AsNoTracking().FirstAsync(i => i.Title == "درجه یک");

    [Fact]
    public async Task Draft_items_reserve_and_release_stock()
    {
        // Only the product id is used; the asserts below show the received line starts with 20
        // left (20 − 5 = 15).
        var (productId, _) = await ReceptionTests.ReceiveAsync(_host);
        using var scope = _host.Scope();
        var sp = scope.ServiceProvider;
        // Without this setting, syncing draft items would not change RemainQuantity and the stock
        // asserts would fail.
        await sp.GetRequiredService<ISettingService>().SetValueAsync("SalesInvoice.EnableRealTimeInventoryReservation", true);
        var sales = sp.GetRequiredService<ISalesInvoiceService>();
        var line = await FirstLineAsync(sp);
        var draft = await sales.CreateDraftInvoiceAsync();
        Assert.Equal(SalesInvoiceStatus.Draft, draft.Status);

        // Each item weighs 5 per unit at a price of 1000 and always points at the same cargo line
        // and product.
        DraftInventoryItemDto Item(decimal qty) => new() { CargoItemId = line.Id, ProductId = productId, Quantity = qty, Weight = qty * 5, Price = 1000 };
        await sales.SyncDraftInventoryAsync(draft.Id, new() { Item(5) });
        Assert.Equal(15, (await FirstLineAsync(sp)).RemainQuantity);
        // The sync replaces the draft's item set rather than adding to it: 8 leaves 20 − 8 = 12,
        // not 20 − 5 − 8 = 7.
        await sales.SyncDraftInventoryAsync(draft.Id, new() { Item(8) });
        Assert.Equal(12, (await FirstLineAsync(sp)).RemainQuantity);

        // The product allows no negative stock: more than is left is refused and nothing moves.
        await Assert.ThrowsAnyAsync<Exception>(() => sales.SyncDraftInventoryAsync(draft.Id, new() { Item(30) }));
        // An empty list releases the whole reservation, so the line returns to its received 20.
        await sales.SyncDraftInventoryAsync(draft.Id, new());
        Assert.Equal(20, (await FirstLineAsync(sp)).RemainQuantity);
    }

    [Fact]
    public async Task Invoice_totals_follow_lines_discount_worker_fee_and_payments()
    {
        var (productId, _) = await ReceptionTests.ReceiveAsync(_host);
        using var scope = _host.Scope();
        var sp = scope.ServiceProvider;
        // Reservation is switched on here too, so the draft's items hold stock on the cargo line
        // while the totals are checked.
        await sp.GetRequiredService<ISettingService>().SetValueAsync("SalesInvoice.EnableRealTimeInventoryReservation", true);
        var sales = sp.GetRequiredService<ISalesInvoiceService>();
        var line = await FirstLineAsync(sp);
        var draft = await sales.CreateDraftInvoiceAsync();
        // 25 kg × 1030 = 25750, floored to the 1000 step of System.AmountRoundingStep as the save does.
        await sales.SyncDraftInventoryAsync(draft.Id, new() { new() { CargoItemId = line.Id, ProductId = productId, Quantity = 5, Weight = 25, IsNetWeight = true, Price = 1030 } });
        // The stored line total comes back already floored, not as the raw 25750.
        Assert.Equal(25000m, (await sales.GetInvoiceByIdAsync(draft.Id)).Items.Single().LineTotal);
        // A price of 1000 gives an exact 25000, so no rounding enters the totals checked below.
        await sales.SyncDraftInventoryAsync(draft.Id, new() { new() { CargoItemId = line.Id, ProductId = productId, Quantity = 5, Weight = 25, IsNetWeight = true, Price = 1000 } });
        // Discount and worker fee are set by the POS save (UpdateInvoiceAsync), whose stock
        // recalibration SQL doesn't run on the stand-in; here they are written directly.
        var db = sp.GetRequiredService<TradingDbContext>();
        // ExecuteUpdateAsync writes straight to the database without the change tracker.
        await db.SalesInvoices.Where(x => x.Id == draft.Id).ExecuteUpdateAsync(u => u.SetProperty(x => x.Discount, 2000m).SetProperty(x => x.WorkerFee, 500m));
        // Clearing the tracker drops entities this scope's context already holds, so later reads
        // see the new discount and fee and not stale values.
        db.ChangeTracker.Clear();

        // 25 kg × 1000 = 25000, minus 2000, plus 500 = 23500; 10000 paid leaves 13500.
        await sp.GetRequiredService<IFinancialTransactionService>().CreateAsync(new CreateFinancialTransactionDto
            { Direction = TransactionDirection.Receipt, Method = PaymentMethod.Cash, Amount = 10000, SalesInvoiceId = draft.Id });
        // The cash receipt is linked through SalesInvoiceId, which is how it counts as the
        // invoice's cash amount.
        var invoice = await sales.GetInvoiceByIdAsync(draft.Id);
        Assert.Equal((25000m, 23500m, 13500m, 10000m), (invoice.TotalAmount, invoice.FinalAmount, invoice.CreditAmount, invoice.CashAmount));
        // The status is PartiallyPaid because the 10000 paid is more than zero but less than the
        // 23500 final amount.
        Assert.Equal(SalesInvoiceStatus.PartiallyPaid, invoice.Status);

        // The item DTO's Id is nullable; an item read back from a saved invoice is expected to
        // carry one.
        var itemId = invoice.Items.Single().Id!.Value;
        // The "Invoice" document type points the price change at a sales invoice item.
        await sales.UpdateCustomerPricesBulkAsync(new BulkUpdateCustomerPriceDto { Items = { new UpdateCustomerPriceDto { DocumentType = "Invoice", Id = itemId, NewPrice = 1200 } } });
        invoice = await sales.GetInvoiceByIdAsync(draft.Id);
        // The new price is recomputed through the totals: 25 × 1200 = 30000, minus 2000, plus 500
        // = 28500, and with the 10000 already paid, 18500 stays on credit.
        Assert.Equal((30000m, 28500m, 18500m), (invoice.TotalAmount, invoice.FinalAmount, invoice.CreditAmount));
    }

    [Fact]
    public async Task Cheque_status_moves_only_as_the_enum_allows()
    {
        using var scope = _host.Scope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<TradingDbContext>();
        // A cheque receipt here is made against a person, so one is saved first to get its id.
        var person = new Person { FullName = "صادرکننده" };
        db.Persons.Add(person);
        await db.SaveChangesAsync();
        var finance = sp.GetRequiredService<IFinancialTransactionService>();
        var id = await finance.CreateAsync(new CreateFinancialTransactionDto
        {
            Direction = TransactionDirection.Receipt, Method = PaymentMethod.Cheque, Amount = 5_000_000, PersonId = person.Id,
            ChequeNumber = "123456", ChequeBankName = "ملی", ChequeDueDate = DateTime.Today.AddDays(30)
        });
        // A newly received cheque starts as Available.
        Assert.Equal(ChequeStatus.Available, (await finance.GetByIdAsync(id)).ChequeStatus);

        // Passing a received cheque needs the bank account; endorsing goes only through spending it.
        await Assert.ThrowsAnyAsync<Exception>(() => finance.ChangeChequeStatusAsync(id, new ChangeChequeStatusDto { Status = ChequeStatus.Passed, SettlementDate = DateTime.Today }));
        await Assert.ThrowsAnyAsync<Exception>(() => finance.ChangeChequeStatusAsync(id, new ChangeChequeStatusDto { Status = ChequeStatus.Endorsed, SettlementDate = DateTime.Today }));
        // Bouncing is allowed straight from Available with only a settlement date.
        await finance.ChangeChequeStatusAsync(id, new ChangeChequeStatusDto { Status = ChequeStatus.Bounced, SettlementDate = DateTime.Today });
        Assert.Equal(ChequeStatus.Bounced, (await finance.GetByIdAsync(id)).ChequeStatus);

        var cash = await finance.CreateAsync(new CreateFinancialTransactionDto { Direction = TransactionDirection.Receipt, Method = PaymentMethod.Cash, Amount = 1000, PersonId = person.Id });
        // A cash transaction has no cheque status to move, so any cheque status change on it is
        // refused.
        await Assert.ThrowsAnyAsync<Exception>(() => finance.ChangeChequeStatusAsync(cash, new ChangeChequeStatusDto { Status = ChequeStatus.Bounced, SettlementDate = DateTime.Today }));
    }

    [Fact]
    public async Task A_tampered_document_token_is_refused()
    {
        using var scope = _host.Scope();
        var sp = scope.ServiceProvider;
        var sales = sp.GetRequiredService<ISalesInvoiceService>();
        // Creating a draft is enough for the invoice to get a public token.
        var draft = await sales.CreateDraftInvoiceAsync();
        // The token is read from the stored entity, untracked.
        var token = (await sp.GetRequiredService<TradingDbContext>().SalesInvoices.AsNoTracking().FirstAsync(x => x.Id == draft.Id)).PublicToken;

        Assert.NotNull(await sales.GetPublicInvoiceByTokenAsync(token));
        // Only the last character is flipped between '0' and '1', so the tampered token differs
        // from the valid one by exactly one character. Any exception counts as a refusal.
        await Assert.ThrowsAnyAsync<Exception>(() => sales.GetPublicInvoiceByTokenAsync(token[..^1] + (token[^1] == '0' ? '1' : '0')));

        // The payload is protected under the "DailyInvoiceLink" purpose and Base64Url-encoded,
        // which gives it the shape the daily endpoint decodes.
        var daily = Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlEncode(
            sp.GetRequiredService<IDataProtectionProvider>().CreateProtector("DailyInvoiceLink").Protect(System.Text.Encoding.UTF8.GetBytes("1|2026-01-01")));
        // The second-to-last Base64Url character always carries six data bits, while the last one
        // can hold only padding bits. Changing the second-to-last one therefore always alters the
        // decoded bytes.
        var tampered = daily[..^2] + (daily[^2] == 'A' ? 'B' : 'A') + daily[^1];
        // A payload whose authentication fails surfaces as a CryptographicException, or a type
        // derived from it, instead of returning an invoice.
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => sales.GetPublicDailyInvoiceByTokenAsync(tampered));
    }
}
