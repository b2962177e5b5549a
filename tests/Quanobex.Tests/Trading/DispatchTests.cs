using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Tests.Common;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Tests.Trading;

/// <summary>Cargo dispatch and location transfers through the services on the stand-in.</summary>
public class DispatchTests : IDisposable
{
    private readonly ModuleTestHost _host = TradingTestServices.CreateHost();

    public void Dispose() => _host.Dispose();

    /// <summary>The first line (20 × 100 kg) of a reception, a customer and a driver.</summary>
    private async Task<(int itemId, int customerId, int driverId)> ArrangeAsync()
    {
        // Shares ReceptionTests' arrangement: one product received as lines of 20 and 5.
        await ReceptionTests.ReceiveAsync(_host);
        using var scope = _host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        var customer = new Customer { Person = new Person { FullName = "مشتری" } };
        var driver = new Driver { Person = new Person { FullName = "راننده خروج" } };
        db.AddRange(customer, driver);
        await db.SaveChangesAsync();
        // The quantity picks the 20-unit line, since the other line has 5.
        return ((await db.CargoItems.FirstAsync(i => i.Quantity == 20)).Id, customer.Id, driver.Id);
    }

    private async Task<CargoItem> ItemAsync(int id)
    {
        using var scope = _host.Scope();
        return await scope.ServiceProvider.GetRequiredService<TradingDbContext>().CargoItems.AsNoTracking().FirstAsync(i => i.Id == id);
    }

    [Fact]
    public async Task Dispatch_cannot_take_more_than_stock_left_and_codes_follow_each_other()
    {
        var (itemId, customerId, _) = await ArrangeAsync();
        using var scope = _host.Scope();
        var dispatch = scope.ServiceProvider.GetRequiredService<ICargoDispatchService>();
        CreateDispatchDraftDto Draft(decimal qty) => new() { CustomerId = customerId, Items = { new() { CargoItemId = itemId, RequestedQuantity = qty } } };

        // 21 is more than the 20 received.
        await Assert.ThrowsAnyAsync<Exception>(() => dispatch.CreateDraftAsync(Draft(21)));
        await dispatch.CreateDraftAsync(Draft(15));
        // A draft already reserves stock: after 15, only 5 remain, so 6 is refused and exactly 5
        // is allowed, leaving 0 without finalizing.
        await Assert.ThrowsAnyAsync<Exception>(() => dispatch.CreateDraftAsync(Draft(6)));
        await dispatch.CreateDraftAsync(Draft(5));
        Assert.Equal(0, (await ItemAsync(itemId)).RemainQuantity);

        // Refused drafts take no code. The two saved ones share a daily prefix and count 01, 02.
        var codes = await scope.ServiceProvider.GetRequiredService<TradingDbContext>().CargoDispatches.OrderBy(d => d.Id).Select(d => d.DispatchCode).ToListAsync();
        Assert.Equal(2, codes.Count);
        Assert.EndsWith("01", codes[0]);
        Assert.Equal(codes[0][..^2] + "02", codes[1]);
    }

    [Fact]
    public async Task Finalize_and_revert_move_stock_both_ways()
    {
        var (itemId, customerId, driverId) = await ArrangeAsync();
        using var scope = _host.Scope();
        var service = scope.ServiceProvider.GetRequiredService<ICargoDispatchService>();
        var db = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        await service.CreateDraftAsync(new() { CustomerId = customerId, Items = { new() { CargoItemId = itemId, RequestedQuantity = 15 } } });
        var dispatch = await db.CargoDispatches.Include(d => d.Items).AsNoTracking().SingleAsync();
        FinalizeDispatchDto Final(decimal qty) => new() { DriverId = driverId, VehiclePlate = "12ب345", Items = { new() { DispatchItemId = dispatch.Items.Single().Id, ActualQuantity = qty } } };

        // Stock follows the actual quantity, not the requested one: 18 exceeds the 15 requested,
        // and 20 − 18 = 2.
        await service.FinalizeDispatchAsync(dispatch.Id, Final(18));
        Assert.Equal(2, (await ItemAsync(itemId)).RemainQuantity);

        await service.RevertToDraftAsync(dispatch.Id);
        await service.FinalizeDispatchAsync(dispatch.Id, Final(10));
        // Reverting gave the 18 back, so finalizing at 10 leaves 20 − 10 = 10.
        Assert.Equal(10, (await ItemAsync(itemId)).RemainQuantity);

        // Once the load is settled in the legacy accounting, a request of its own can neither
        // revert nor cancel the dispatch.
        await db.CargoManifests.ExecuteUpdateAsync(u => u.SetProperty(m => m.IsSettledInLegacy, true));
        // A new scope, so the service reads the flag written by ExecuteUpdateAsync instead of
        // manifests the outer context may already track.
        using (var request = _host.Scope())
        {
            var settled = request.ServiceProvider.GetRequiredService<ICargoDispatchService>();
            await Assert.ThrowsAnyAsync<Exception>(() => settled.RevertToDraftAsync(dispatch.Id));
            await Assert.ThrowsAnyAsync<Exception>(() => settled.CancelFinalizedAsync(dispatch.Id));
        }
        // Reset so the cancel below is allowed.
        await db.CargoManifests.ExecuteUpdateAsync(u => u.SetProperty(m => m.IsSettledInLegacy, false));

        await service.CancelFinalizedAsync(dispatch.Id);
        // Cancelling returns the whole 10 dispatched, back to 20.
        Assert.Equal(20, (await ItemAsync(itemId)).RemainQuantity);
    }

    [Fact]
    public async Task Transfer_received_quantity_updates_the_destination()
    {
        var (itemId, _, driverId) = await ArrangeAsync();
        using var scope = _host.Scope();
        var service = scope.ServiceProvider.GetRequiredService<ILocationTransferService>();
        var db = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        // Set directly so the check below can show the destination line inherits the control
        // method.
        await db.CargoItems.Where(i => i.Id == itemId).ExecuteUpdateAsync(u => u.SetProperty(i => i.ControlMethod, InventoryControlMethod.Weight));

        await service.CreateDraftAsync(new CreateTransferDraftDto { DestinationLocationId = 2, Items = { new() { CargoItemId = itemId, RequestedQuantity = 8 } } });
        var transfer = await db.LocationTransfers.Include(t => t.Items).AsNoTracking().SingleAsync();
        // The first transfer's code counts from 01.
        Assert.EndsWith("01", transfer.TransferCode);
        var line = transfer.Items.Single();
        await service.FinalizeTransferAsync(transfer.Id, new FinalizeTransferDto { DriverId = driverId, Items = { new() { Id = line.Id, ActualQuantity = 8 } } });
        // Finalizing sends 8 out of the 20: 20 − 8 = 12.
        Assert.Equal(12, (await ItemAsync(itemId)).RemainQuantity);

        // Receiving has to be done as a user active at the destination.
        _host.User.ActiveLocationIds = new() { 2 };
        await service.ReceiveTransferAsync(transfer.Id, new ReceiveTransferDto { Items = { new() { Id = line.Id, ReceivedQuantity = 7 } } });

        // Read past the query filters. The destination line holds what was received (7), not the 8
        // sent.
        var received = await db.CargoItems.AsNoTracking().IgnoreQueryFilters().SingleAsync(i => i.LocationId == 2);
        Assert.Equal(7, received.RemainQuantity);
        Assert.Equal(InventoryControlMethod.Weight, received.ControlMethod);
    }
}
