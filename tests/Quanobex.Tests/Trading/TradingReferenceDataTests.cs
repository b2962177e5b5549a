/*
 * Covers the trading reference and workflow services. These include seeding by the settings
 * bootstrapper, the freight payment steps, a person's balance from documents not yet synced,
 * product name uniqueness and location filtering in lookups. Run opens a fresh scope for each
 * call, so data saved in one Run is read back through a new context in the next. Setup and checks
 * are split across Run calls for that reason, and the host's user can be changed between them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.DTOs.Customers;
using Quanobex.Trading.Application.DTOs.Drivers;
using Quanobex.Trading.Application.DTOs.Persons;
using Quanobex.Trading.Application.DTOs.Products;
using Quanobex.Trading.Application.DTOs.Shippers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Infrastructure.Setup;

namespace Quanobex.Tests.Trading;

public class TradingReferenceDataTests : IDisposable
{
    /// <summary>
    /// This host has no data protection, unlike the sales and sync tests.
    /// </summary>
    private readonly Quanobex.Tests.Common.ModuleTestHost _host = TradingTestServices.CreateHost();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The scope is disposed only after the awaited action finishes, so the action's result must
    /// not depend on the scope afterwards.
    /// </summary>
    private async Task<T> Run<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = _host.Scope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Wraps the action in the generic overload and discards the dummy 0 it returns.
    /// </summary>
    private Task Run(Func<IServiceProvider, Task> action) => Run(async sp => { await action(sp); return 0; });

    [Fact]
    public async Task Bootstrapper_seeds_settings_products_and_templates()
    {
        // The bootstrapper is started directly with the host's root provider, before any Run, so
        // its seed data exists when the scope queries.
        await new TradingSettingsBootstrapper(_host.Services).StartAsync(default);

        await Run(async sp =>
        {
            var settings = await sp.GetRequiredService<ITradingSettingsService>().GetSystemSettingsAsync();
            Assert.Equal(PricingMode.FormulaUnitAndTotalAmount, settings.PricingMode);
            // The seeding makes the product with id 1 the default POS product.
            Assert.Equal(1, (await sp.GetRequiredService<IProductService>().GetDefaultPosProductAsync())!.Id);
            var templates = await sp.GetRequiredService<IReceptionTemplateService>().GetTemplatesByModeAsync(ReceptionMode.Itemized);
            // Seeding leaves exactly one itemized template, and that template has two items.
            Assert.Equal(2, Assert.Single(templates).Items.Count);
        });
    }

    [Fact]
    public async Task Freight_payment_moves_draft_submit_approve_pay_and_refuses_steps_out_of_order()
    {
        // Creating the shipper also creates exactly one shipper source, which SingleAsync
        // requires.
        var (driverId, sourceId) = await Run(async sp =>
        {
            await sp.GetRequiredService<IShipperService>().CreateAsync(new CreateUpdateShipperDto { FullName = "صاحب بار", Mobile = "09120000001" });
            // The system bank account is needed later to pay the request.
            await sp.GetRequiredService<ISystemBankAccountService>().CreateAsync(new SystemBankAccountDto { BankId = (int)IranianBank.Mellat, Title = "صندوق" });
            var driverId = await sp.GetRequiredService<IDriverService>().CreateAsync(new CreateUpdateDriverDto { FullName = "راننده", Mobile = "09120000002" });
            return (driverId, (await sp.GetRequiredService<TradingDbContext>().ShipperSources.SingleAsync()).Id);
        });

        await Run(async sp =>
        {
            var drivers = sp.GetRequiredService<IDriverService>();
            var id = await drivers.CreateFreightPaymentDraftAsync(new CreateFreightPaymentDraftDto { DriverId = driverId, ShipperSourceIds = { sourceId } });
            // The draft gets one item per source, and its id is read back so the submitted item
            // updates it.
            var itemId = (await drivers.GetFreightPaymentByIdAsync(id)).Items.Single().Id;
            // 500000 is requested and 450000 approved; only the approved amount is paid.
            var items = new List<FreightPaymentItemDto> { new() { Id = itemId, ShipperSourceId = sourceId, RequestedAmount = 500_000, ApprovedAmount = 450_000 } };

            // Approving a draft is refused. Assert.ThrowsAsync<Exception> requires exactly
            // Exception, not a derived type.
            await Assert.ThrowsAsync<Exception>(() => drivers.ApproveFreightPaymentAsync(id, new ApproveFreightPaymentDto { Items = items }));
            await drivers.SubmitFreightPaymentAsync(id, new SubmitFreightPaymentDto { Items = items });
            // Paying a request that is only submitted is refused.
            await Assert.ThrowsAsync<Exception>(() => drivers.PayFreightPaymentAsync(id, new PayFreightPaymentDto()));
            await drivers.ApproveFreightPaymentAsync(id, new ApproveFreightPaymentDto { Items = items });
            var bankId = (await sp.GetRequiredService<TradingDbContext>().SystemBankAccounts.SingleAsync()).Id;
            await drivers.PayFreightPaymentAsync(id, new PayFreightPaymentDto { SystemBankAccountId = bankId });
            // Once paid, the request can no longer be submitted.
            await Assert.ThrowsAsync<Exception>(() => drivers.SubmitFreightPaymentAsync(id, new SubmitFreightPaymentDto { Items = items }));

            var db = sp.GetRequiredService<TradingDbContext>();
            // The DTO carries the status as an int, so the enum is cast for the comparison.
            Assert.Equal((int)FreightPaymentRequestStatus.Paid, (await drivers.GetFreightPaymentByIdAsync(id)).Status);
            var payment = await db.FinancialTransactions.SingleAsync(t => t.FreightPaymentRequestId == id);
            // The payment is the approved 450000, not the requested 500000.
            Assert.Equal(450_000, payment.Amount);
            Assert.Equal(TransactionDirection.Payment, payment.Direction);
        });
    }

    [Fact]
    public async Task A_persons_unsynced_balance_difference_sums_local_documents_not_yet_in_the_ledger()
    {
        await Run(async sp =>
        {
            var db = sp.GetRequiredService<TradingDbContext>();
            // The person's LegacyId 700 is the key the balance and statement lookups use.
            var customer = new Customer { Person = new Person { FullName = "مشتری", Mobile = "09120000003", LegacyId = 700 } };
            db.Customers.Add(customer);
            // A1 is credit and unsynced, A2 is already synced, and A3 is still a draft.
            db.SalesInvoices.AddRange(
                new SalesInvoice { Customer = customer, InvoiceCode = "A1", Status = SalesInvoiceStatus.Credit, FinalAmount = 1_000_000 },
                new SalesInvoice { Customer = customer, InvoiceCode = "A2", Status = SalesInvoiceStatus.Credit, FinalAmount = 9_000, IsSyncedToLegacy = true },
                new SalesInvoice { Customer = customer, InvoiceCode = "A3", Status = SalesInvoiceStatus.Draft, FinalAmount = 7_000 });
            db.FinancialTransactions.Add(new FinancialTransaction { Person = customer.Person, DocumentCode = "F1", Direction = TransactionDirection.Receipt, Amount = 300_000 });
            // This queued delete of a ParDar record is expected to be listed on the statement.
            db.SyncDeleteQueues.Add(new SyncDeleteQueue { EntityType = "ParDar", LegacyId = 55 });
            await db.SaveChangesAsync();
        });

        await Run(async sp =>
        {
            var persons = sp.GetRequiredService<IPersonService>();
            // Only A1 and the receipt count: 1000000 − 300000 = 700000. A2 is left out as synced
            // and A3 as a draft.
            Assert.Equal(700_000, await persons.GetUnsyncedBalanceDifferenceAsync(700));
            var statement = await persons.GetUnsyncedStatementAsync(700);
            // The codes are sorted so the check does not depend on statement order.
            Assert.Equal(new[] { "A1", "F1" }, statement.Items.Select(i => i.DocumentCode).OrderBy(c => c));
            Assert.Equal(new[] { 55 }, statement.DeletedPardarIds);
            // A legacy id with no person gives zero rather than an error.
            Assert.Equal(0, await persons.GetUnsyncedBalanceDifferenceAsync(701));
        });
    }

    [Fact]
    public async Task A_duplicate_product_name_is_refused()
    {
        await Run(async sp =>
        {
            var products = sp.GetRequiredService<IProductService>();
            await products.CreateAsync(new CreateUpdateProductDto { Name = "گوجه", ControlMethod = 1 });
            // A second product with the same name throws exactly Exception.
            await Assert.ThrowsAsync<Exception>(() => products.CreateAsync(new CreateUpdateProductDto { Name = "گوجه", ControlMethod = 1 }));
        });
    }

    [Fact]
    public async Task Lookups_list_only_documents_of_the_users_location_when_multi_location_is_on()
    {
        await Run(async sp =>
        {
            // With multi-location on, lookups are limited to the user's active locations.
            await sp.GetRequiredService<ISettingService>().SetValueAsync("System.EnableMultiLocationUi", true);
            var db = sp.GetRequiredService<TradingDbContext>();
            // Two available cheque receipts are added, 111 in location 1 and 222 in location 2.
            foreach (var (location, number) in new[] { (1, "111"), (2, "222") })
                db.FinancialTransactions.Add(new FinancialTransaction
                {
                    LocationId = location, DocumentCode = number, Direction = TransactionDirection.Receipt, Method = PaymentMethod.Cheque,
                    Status = PaymentStatus.Success, ChequeStatus = ChequeStatus.Available, ChequeNumber = number, ChequeIssuerName = "صادرکننده", Amount = 10
                });
            await db.SaveChangesAsync();
        });

        // The user is changed between Runs, so the next scope sees only location 2.
        _host.User.ActiveLocationIds = new List<int> { 2 };
        var cheques = await Run(sp => sp.GetRequiredService<ITradingLookupService>().SearchAvailableChequesAsync(""));
        // The empty search matches both cheques, so only the location filter leaves the one whose
        // title ends with 222.
        Assert.EndsWith("222", Assert.Single(cheques).Title);
    }
}
