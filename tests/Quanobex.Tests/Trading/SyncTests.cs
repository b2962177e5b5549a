/*
 * Checks three things: how the trading sync service lists and pages records still to send, how a
 * single cleanup pass treats drafts by age, and how the scale reader turns raw serial lines into
 * weights to send. The host matches the sales tests. Both workers are built directly from the
 * host's root scope factory with a null logger. They are driven by calling RunOnceAsync and
 * Observe.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Tests.Common;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Infrastructure.Workers;

namespace Quanobex.Tests.Trading;

/// <summary>Pending sync records, the cleanup sweep and the scale reader's stable-weight rule.</summary>
public class SyncTests : IDisposable
{
    /// <summary>
    /// xUnit makes one class instance per test, so each test gets a fresh host, and data protection
    /// is registered as in the sales tests.
    /// </summary>
    private readonly ModuleTestHost _host = new(new IModule[] { new Quanobex.Identity.Module.IdentityModuleDefinition(), new TradingTestServices() },
        services: s => s.AddDataProtection());

    /// <summary>
    /// xUnit calls Dispose after each test, which releases that test's host.
    /// </summary>
    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Pending_records_are_filtered_by_area_and_paged()
    {
        using var scope = _host.Scope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<TradingDbContext>();
        // The saved person is itself a pending record, as the last assert shows.
        var person = new Person { FullName = "طرف حساب" };
        db.Persons.Add(person);
        await db.SaveChangesAsync();
        var finance = sp.GetRequiredService<IFinancialTransactionService>();
        var ids = new List<int>();
        // Three cash receipts of 1000, 2000 and 3000 make, with the person, four pending records.
        for (var i = 1; i <= 3; i++)
            ids.Add(await finance.CreateAsync(new CreateFinancialTransactionDto { Direction = TransactionDirection.Receipt, Method = PaymentMethod.Cash, Amount = i * 1000, PersonId = person.Id }));
        // The error log matches the first receipt by entity type and id.
        db.SyncErrorLogs.Add(new SyncErrorLog { EntityType = "FinancialTransaction", EntityId = ids[0], ErrorMessage = "اتصال برقرار نشد" });
        await db.SaveChangesAsync();

        var sync = sp.GetRequiredService<ITradingSyncService>();
        // Four records in pages of 3 leave a single record on page 2, while TotalCount still
        // counts all four.
        var page = await sync.GetPendingRecordsAsync(new BaseFilterDto { Page = 2, PageSize = 3, SortDescending = false });
        Assert.Equal(4, page.TotalCount);
        Assert.Single(page.Data);
        var all = await sync.GetPendingRecordsAsync(new BaseFilterDto { Page = 1, PageSize = 10 });
        // The pending record carries the message of the error log with the same type and id.
        Assert.Equal("اتصال برقرار نشد", all.Data.Single(r => r.EntityType == "FinancialTransaction" && r.EntityId == ids[0]).ErrorMessage);

        // With legacy finance sync off, financial transactions drop out of the list and only the
        // person remains.
        await sp.GetRequiredService<ISettingService>().SetValueAsync("Finance.EnableLegacySync", false);
        var onlyPerson = await sync.GetPendingRecordsAsync(new BaseFilterDto { Page = 1, PageSize = 10 });
        Assert.Equal("Person", Assert.Single(onlyPerson.Data).EntityType);
    }

    [Fact]
    public async Task Cleanup_sweep_cancels_only_expired_drafts()
    {
        // The ids are kept outside the setup scope so the check scope can look the drafts up.
        int oldId, freshId;
        using (var scope = _host.Scope())
        {
            var sales = scope.ServiceProvider.GetRequiredService<ISalesInvoiceService>();
            // Both drafts are created now, and only the first is aged.
            oldId = (await sales.CreateDraftInvoiceAsync()).Id;
            freshId = (await sales.CreateDraftInvoiceAsync()).Id;
            // DraftInvoiceValidityHours defaults to 12.
            await scope.ServiceProvider.GetRequiredService<TradingDbContext>().SalesInvoices.Where(x => x.Id == oldId)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.CreatedAt, x => x.CreatedAt.AddHours(-13)));
        }

        // A single sweep runs in scopes the worker creates from the factory, after the setup scope
        // has been disposed. The default token is never cancelled.
        await new TradingCleanupWorker(_host.Services.GetRequiredService<IServiceScopeFactory>(), NullLogger<TradingCleanupWorker>.Instance).RunOnceAsync(default);

        // A new scope gives a context that has never seen these drafts, and the reads are
        // untracked as well.
        using var check = _host.Scope();
        var db = check.ServiceProvider.GetRequiredService<TradingDbContext>();
        Assert.Equal(SalesInvoiceStatus.Canceled, (await db.SalesInvoices.AsNoTracking().SingleAsync(x => x.Id == oldId)).Status);
        Assert.Equal(SalesInvoiceStatus.Draft, (await db.SalesInvoices.AsNoTracking().SingleAsync(x => x.Id == freshId)).Status);
    }

    [Fact]
    public void Scale_weight_is_sent_once_after_it_stays_the_same_for_the_stable_time()
    {
        // Observe takes the port, the raw line and a timestamp, and returns the weights due to
        // send. Each key is the port joined with the number before the colon: "COM7" and "1:1250"
        // give "COM71".
        var worker = new ScaleReaderWorker(_host.Services.GetRequiredService<IServiceScopeFactory>(), NullLogger<ScaleReaderWorker>.Instance);
        // Passing explicit times lets the intervals be exact, without reading the clock.
        var t0 = new DateTime(2026, 1, 1, 8, 0, 0);

        // The first reading of a weight only starts its wait.
        Assert.Empty(worker.Observe("COM7", "1:1250", t0));
        // A line without a number before a colon yields nothing, and as the next step shows, it
        // does not restart the wait.
        Assert.Empty(worker.Observe("COM7", "ST,GS", t0.AddSeconds(0.5)));
        // The weight is sent one second after it was first seen unchanged.
        Assert.Equal(new[] { ("COM71", 1250m) }, worker.Observe("COM7", "1:1250", t0.AddSeconds(1)));
        // The same weight seen again is not sent a second time.
        Assert.Empty(worker.Observe("COM7", "1:1250", t0.AddSeconds(2)));

        // A changing weight starts the wait again; a scale on another port is kept apart.
        Assert.Empty(worker.Observe("COM7", "1:1300", t0.AddSeconds(2.5)));
        // The first reading on COM8 starts its own wait.
        Assert.Empty(worker.Observe("COM8", "2:40", t0.AddSeconds(3)));
        // 1300 was first seen at 2.5 seconds and is sent at 3.5 seconds.
        Assert.Equal(new[] { ("COM71", 1300m) }, worker.Observe("COM7", "1:1300", t0.AddSeconds(3.5)));
        // COM8's weight is sent one second after its first reading, independent of COM7.
        Assert.Equal(new[] { ("COM82", 40m) }, worker.Observe("COM8", "2:40", t0.AddSeconds(4)));
    }
}
