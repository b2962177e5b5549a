/*
 * Tests the dispatch, location transfer and dispatch dashboard services directly against a test
 * host, with no HTTP layer. Most tests start from a received load, a customer and a driver. They
 * then check how drafts, finalization, reverting, cancelling and receiving change an item's
 * RemainQuantity. Each check reads the item afresh in its own scope. The dashboard test builds its
 * own loads with backdated creation times and checks which load each card reports.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Tests.Common;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.DTOs.Drivers;
using Quanobex.Trading.Application.DTOs.Shippers;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Tests.Trading;

/// <summary>Cargo dispatch and location transfers through the services on the stand-in.</summary>
public class DispatchTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own host and Dispose frees
    /// it afterwards.
    /// </summary>
    private readonly ModuleTestHost _host = TradingTestServices.CreateHost();

    public void Dispose() => _host.Dispose();

    /// <summary>The first line (20 × 100 kg) of a reception, a customer and a driver.</summary>
    private async Task<(int itemId, int customerId, int driverId)> ArrangeAsync()
    {
        await ReceptionTests.ReceiveAsync(_host);
        // The scope is disposed on return, and the entities created here are passed on only by
        // their ids.
        using var scope = _host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        var customer = new Customer { Person = new Person { FullName = "مشتری" } };
        var driver = new Driver { Person = new Person { FullName = "راننده خروج" } };
        db.AddRange(customer, driver);
        await db.SaveChangesAsync();
        // Of the reception's lines, the one with quantity 20 is taken.
        return ((await db.CargoItems.FirstAsync(i => i.Quantity == 20)).Id, customer.Id, driver.Id);
    }

    private async Task<CargoItem> ItemAsync(int id)
    {
        using var scope = _host.Scope();
        // A new scope with AsNoTracking reads the row as stored now, instead of a copy tracked by
        // another context.
        return await scope.ServiceProvider.GetRequiredService<TradingDbContext>().CargoItems.AsNoTracking().FirstAsync(i => i.Id == id);
    }

    [Fact]
    public async Task Dispatch_cannot_take_more_than_stock_left_and_codes_follow_each_other()
    {
        var (itemId, customerId, _) = await ArrangeAsync();
        using var scope = _host.Scope();
        var dispatch = scope.ServiceProvider.GetRequiredService<ICargoDispatchService>();
        // Builds a draft asking for qty of the one line, for the arranged customer.
        CreateDispatchDraftDto Draft(decimal qty) => new() { CustomerId = customerId, Items = { new() { CargoItemId = itemId, RequestedQuantity = qty } } };

        // 21 exceeds the 20 on the line.
        await Assert.ThrowsAnyAsync<Exception>(() => dispatch.CreateDraftAsync(Draft(21)));
        await dispatch.CreateDraftAsync(Draft(15));
        // After the 15 already drafted, only 5 are left, so 6 is refused.
        await Assert.ThrowsAnyAsync<Exception>(() => dispatch.CreateDraftAsync(Draft(6)));
        await dispatch.CreateDraftAsync(Draft(5));
        // Drafts alone take stock: 20 − 15 − 5 = 0.
        Assert.Equal(0, (await ItemAsync(itemId)).RemainQuantity);

        var codes = await scope.ServiceProvider.GetRequiredService<TradingDbContext>().CargoDispatches.OrderBy(d => d.Id).Select(d => d.DispatchCode).ToListAsync();
        // The refused drafts created no records, so only two codes exist.
        Assert.Equal(2, codes.Count);
        Assert.EndsWith("01", codes[0]);
        // The second code keeps the first one's prefix and ends in 02 instead of 01.
        Assert.Equal(codes[0][..^2] + "02", codes[1]);
    }

    [Fact]
    public async Task Finalize_and_revert_move_stock_both_ways()
    {
        var (itemId, customerId, driverId) = await ArrangeAsync();
        using var scope = _host.Scope();
        var service = scope.ServiceProvider.GetRequiredService<ICargoDispatchService>();
        var db = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        // The draft takes 15 of 20, leaving 5.
        await service.CreateDraftAsync(new() { CustomerId = customerId, Items = { new() { CargoItemId = itemId, RequestedQuantity = 15 } } });
        var dispatch = await db.CargoDispatches.Include(d => d.Items).AsNoTracking().SingleAsync();
        FinalizeDispatchDto Final(decimal qty) => new() { DriverId = driverId, VehiclePlate = "12ب345", Items = { new() { DispatchItemId = dispatch.Items.Single().Id, ActualQuantity = qty } } };

        await service.FinalizeDispatchAsync(dispatch.Id, Final(18));
        // Finalizing at 18 replaces the drafted 15: 20 − 18 = 2.
        Assert.Equal(2, (await ItemAsync(itemId)).RemainQuantity);

        await service.RevertToDraftAsync(dispatch.Id);
        await service.FinalizeDispatchAsync(dispatch.Id, Final(10));
        // After reverting, finalizing at 10 leaves 20 − 10 = 10.
        Assert.Equal(10, (await ItemAsync(itemId)).RemainQuantity);

        // Once the load is settled in the legacy accounting, a request of its own can neither
        // revert nor cancel the dispatch.
        await db.CargoManifests.ExecuteUpdateAsync(u => u.SetProperty(m => m.IsSettledInLegacy, true));
        // A fresh scope gives a new context, which reads the settled flag from the database.
        using (var request = _host.Scope())
        {
            var settled = request.ServiceProvider.GetRequiredService<ICargoDispatchService>();
            await Assert.ThrowsAnyAsync<Exception>(() => settled.RevertToDraftAsync(dispatch.Id));
            await Assert.ThrowsAnyAsync<Exception>(() => settled.CancelFinalizedAsync(dispatch.Id));
        }
        // The flag is cleared again so the cancel below is allowed.
        await db.CargoManifests.ExecuteUpdateAsync(u => u.SetProperty(m => m.IsSettledInLegacy, false));

        await service.CancelFinalizedAsync(dispatch.Id);
        // Cancelling a finalized dispatch returns the whole 20 to the line.
        Assert.Equal(20, (await ItemAsync(itemId)).RemainQuantity);
    }

    [Fact]
    public async Task Transfer_received_quantity_updates_the_destination()
    {
        var (itemId, _, driverId) = await ArrangeAsync();
        using var scope = _host.Scope();
        var service = scope.ServiceProvider.GetRequiredService<ILocationTransferService>();
        var db = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        // The line is switched to weight control so the test can check that the destination item
        // takes over that method.
        await db.CargoItems.Where(i => i.Id == itemId).ExecuteUpdateAsync(u => u.SetProperty(i => i.ControlMethod, InventoryControlMethod.Weight));

        // The draft moves 8 to location 2.
        await service.CreateDraftAsync(new CreateTransferDraftDto { DestinationLocationId = 2, Items = { new() { CargoItemId = itemId, RequestedQuantity = 8 } } });
        var transfer = await db.LocationTransfers.Include(t => t.Items).AsNoTracking().SingleAsync();
        Assert.EndsWith("01", transfer.TransferCode);
        var line = transfer.Items.Single();
        await service.FinalizeTransferAsync(transfer.Id, new FinalizeTransferDto { DriverId = driverId, Items = { new() { Id = line.Id, ActualQuantity = 8 } } });
        // Finalizing at 8 takes the stock off the source line: 20 − 8 = 12.
        Assert.Equal(12, (await ItemAsync(itemId)).RemainQuantity);

        // The user is given location 2 as active before receiving there.
        _host.User.ActiveLocationIds = new() { 2 };
        await service.ReceiveTransferAsync(transfer.Id, new ReceiveTransferDto { Items = { new() { Id = line.Id, ReceivedQuantity = 7 } } });

        // IgnoreQueryFilters lifts the context's global filters, so the item at location 2 is
        // found whatever they hide.
        var received = await db.CargoItems.AsNoTracking().IgnoreQueryFilters().SingleAsync(i => i.LocationId == 2);
        // The destination holds the received 7, not the 8 that was sent.
        Assert.Equal(7, received.RemainQuantity);
        Assert.Equal(InventoryControlMethod.Weight, received.ControlMethod);
    }

    [Fact]
    public async Task Dispatch_dashboard_reaches_back_to_the_last_finalized_load_and_to_gradings_of_older_loads()
    {
        using var scope = _host.Scope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<TradingDbContext>();
        var (melon, cucumber) = (new Product { Name = "هندوانه" }, new Product { Name = "خیار" });
        var customer = new Customer { Person = new Person { FullName = "مشتری" } };
        db.AddRange(melon, cucumber, customer);
        await db.SaveChangesAsync();
        // Creating the shipper yields exactly one source, which the SingleAsync below relies on.
        await sp.GetRequiredService<IShipperService>().CreateAsync(new CreateUpdateShipperDto { FullName = "صاحب بار", Mobile = "09120000001" });
        var sourceId = (await db.ShipperSources.SingleAsync()).Id;
        var driverId = await sp.GetRequiredService<IDriverService>().CreateAsync(new CreateUpdateDriverDto { FullName = "راننده", Mobile = "09120000002" });
        var receptions = sp.GetRequiredService<ICargoReceptionService>();
        // Each load has one itemized line of 10 × 50. Without a driver, a temporary driver name is
        // given. CreatedAt is then moved back by daysAgo days.
        async Task<int> LoadAsync(Product product, int? driver, int daysAgo)
        {
            var id = (await receptions.CreateAsync(new CreateCargoReceptionDto { Mode = ReceptionMode.Itemized, DriverId = driver, TemporaryDriverName = driver == null ? "موقت" : null,
                Items = { new CreateCargoItemDto { SourceId = sourceId, ProductId = product.Id, ProductName = product.Name, Quantity = 10, Weight = 50 } } })).Id;
            await db.CargoManifests.Where(m => m.Id == id).ExecuteUpdateAsync(u => u.SetProperty(m => m.CreatedAt, m => m.CreatedAt.AddDays(-daysAgo)));
            return id;
        }

        // A graded cucumber load of another driver three days ago, the driver's melon load two days
        // ago, and a draft of the driver's yesterday.
        var gradedLoad = await LoadAsync(cucumber, null, 3);
        // The cucumber load has one line, and that line receives a grading score of 7.
        var graded = await db.CargoItems.SingleAsync(i => i.CargoReception.ManifestId == gradedLoad);
        db.CargoItemGradings.Add(new CargoItemGrading { CargoItemId = graded.Id, Score = 7 });
        await db.SaveChangesAsync();
        await LoadAsync(melon, driverId, 2);
        // The draft has no lines and is backdated one day, so it is the driver's newest manifest.
        var draftId = await receptions.CreateDraftAsync(new CreateManifestDraftDto { DriverId = driverId, ShipperSourceIds = { sourceId } });
        await db.CargoManifests.Where(m => m.Id == draftId).ExecuteUpdateAsync(u => u.SetProperty(m => m.CreatedAt, m => m.CreatedAt.AddDays(-1)));
        // Today's dispatch takes 2 from the graded cucumber line.
        await sp.GetRequiredService<ICargoDispatchService>().CreateDraftAsync(new() { CustomerId = customer.Id, Items = { new() { CargoItemId = graded.Id, RequestedQuantity = 2 } } });

        var board = await sp.GetRequiredService<IDispatchDashboardService>().GetDashboardDataAsync();
        // The driver's card shows the finalized melon load, not the empty draft after it.
        var footer = Assert.Single(Assert.Single(board.ReceptionVehicles, v => v.DriverId == driverId).FooterSummaries);
        Assert.Equal(("هندوانه", 10m), (footer.ProductName, footer.TotalQuantity));
        // Today's dispatch of the older cucumber load carries that load's grading.
        Assert.Equal(7m, Assert.Single(Assert.Single(board.DispatchVehicles).Items).GradingScore);
    }
}
