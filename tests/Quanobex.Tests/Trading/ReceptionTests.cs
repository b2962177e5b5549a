/*
 * Tests cargo reception, inventory, pricing, closing and grading through Trading services resolved
 * from a ModuleTestHost with Identity and TradingTestServices. The host also registers a
 * GradingRecorder for ManifestGradingCompletedEvent, which appends each graded manifest id to
 * _graded so a test can see which events were raised. ReceiveAsync is the shared setup: it saves a
 * product and receives one itemized manifest of it from two shippers. Later steps find the two
 * lines by their titles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Tests.Common;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.DTOs.Grading;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Tests.Trading;

/// <summary>Cargo reception, inventory and grading through the services on the stand-in.</summary>
public class ReceptionTests : IDisposable
{
    /// <summary>
    /// This list is filled by the recorded handler and read by the assertions in the same test
    /// instance.
    /// </summary>
    private readonly List<int> _graded = new();
    private readonly ModuleTestHost _host;

    /// <summary>
    /// The handler is built by a factory that closes over _graded, so every resolved instance
    /// writes to this test's list.
    /// </summary>
    public ReceptionTests() => _host = new(new IModule[] { new Quanobex.Identity.Module.IdentityModuleDefinition(), new TradingTestServices() },
        services: s => s.AddTransient<IIntegrationEventHandler<ManifestGradingCompletedEvent>>(_ => new GradingRecorder(_graded)));

    public void Dispose() => _host.Dispose();

    /// <summary>A product with no negative stock and a two-shipper reception of it (20 × 100 kg and 5 × 30 kg).</summary>
    internal static async Task<(int productId, CargoReceptionResultDto result)> ReceiveAsync(ModuleTestHost host, InventoryControlMethod method = InventoryControlMethod.Quantity)
    {
        using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        var product = new Product { Name = "خیار", ControlMethod = method, AllowNegativeInventory = false };
        db.Products.Add(product);
        await db.SaveChangesAsync();

        var result = await scope.ServiceProvider.GetRequiredService<ICargoReceptionService>().CreateAsync(new CreateCargoReceptionDto
        {
            Mode = ReceptionMode.Itemized,
            TemporaryDriverName = "راننده",
            Items =
            {
                new CreateCargoItemDto { TemporaryShipperName = "الف", ProductId = product.Id, ProductName = product.Name, Title = "درجه یک", Quantity = 20, Weight = 100 },
                new CreateCargoItemDto { TemporaryShipperName = "ب", ProductId = product.Id, ProductName = product.Name, Title = "درجه دو", Quantity = 5, Weight = 30 },
            }
        });
        // SaveChangesAsync has already filled in product.Id, and both reception lines refer to it.
        return (product.Id, result);
    }

    [Fact]
    public async Task Reception_quantities_and_weights_add_up_into_inventory()
    {
        var (productId, result) = await ReceiveAsync(_host);

        using var scope = _host.Scope();
        var page = await scope.ServiceProvider.GetRequiredService<ICargoInventoryService>()
            .GetPagedListAsync(new CargoInventoryFilterDto { ProductId = productId, Page = 1, PageSize = 20 });
        // There are two lines, one per shipper: quantities add up to 20 + 5 = 25 and weights to
        // 100 + 30 = 130.
        Assert.Equal(2, page.TotalCount);
        Assert.Equal(25, page.TotalQuantity);
        Assert.Equal(130, page.TotalWeight);

        var manifest = await scope.ServiceProvider.GetRequiredService<ICargoReceptionService>().GetByIdAsync(result.Id);
        Assert.Equal(25, manifest.Items.Sum(i => i.Quantity));
        Assert.Equal(130, manifest.Items.Sum(i => i.Weight));
    }

    [Fact]
    public async Task Closed_line_refuses_consumption_and_price_changes_are_tracked()
    {
        var (productId, _) = await ReceiveAsync(_host);
        using var scope = _host.Scope();
        var sp = scope.ServiceProvider;
        // The setting is turned on before any line is closed, because the billed item checked
        // below comes from closing with this setting.
        await sp.GetRequiredService<ISettingService>().SetValueAsync("CargoReception.AutoInvoiceOnClose", true);
        var db = sp.GetRequiredService<TradingDbContext>();
        // AsNoTracking makes each read return the row as the services last saved it, not a cached
        // tracked copy.
        var item = await db.CargoItems.AsNoTracking().FirstAsync(i => i.Title == "درجه یک");
        var inventory = sp.GetRequiredService<ICargoInventoryService>();

        await inventory.SetPricesAsync(new SetCargoPriceDto { CargoItemIds = { item.Id }, DefaultPrice = 5000 });
        await inventory.SetPricesAsync(new SetCargoPriceDto { CargoItemIds = { item.Id }, DefaultPrice = 5000 });
        var log = (await db.CargoItems.AsNoTracking().FirstAsync(i => i.Id == item.Id)).PriceTrackingLog;
        // Setting the same price twice leaves a single log entry, so a repeated, unchanged price
        // is not logged again.
        Assert.Single(System.Text.Json.JsonSerializer.Deserialize<List<object>>(log!)!);

        await inventory.ToggleCloseStatusAsync(item.Id);
        var closed = await db.CargoItems.AsNoTracking().FirstAsync(i => i.Id == item.Id);
        Assert.True(closed.IsClosed);
        // Closing the line sets its remaining quantity to 0.
        Assert.Equal(0, closed.RemainQuantity);

        // A weight-based line received without weight, 3 of its 5 sold for 60 kg: closing it
        // bills the 2 left at the weight sold per unit.
        var second = await db.CargoItems.AsNoTracking().FirstAsync(i => i.Title == "درجه دو");
        await db.CargoItems.Where(i => i.Id == second.Id).ExecuteUpdateAsync(u => u.SetProperty(i => i.ControlMethod, InventoryControlMethod.Weight)
            .SetProperty(i => i.Weight, 0).SetProperty(i => i.RemainQuantity, 2).SetProperty(i => i.RemainWeight, -60));
        // The call runs in a new scope whose context has tracked nothing yet, so it reads the
        // values just written by ExecuteUpdateAsync.
        using (var request = _host.Scope())
            await request.ServiceProvider.GetRequiredService<ICargoInventoryService>().ToggleCloseStatusAsync(second.Id);
        var billed = await db.SalesInvoiceItems.AsNoTracking().SingleAsync(i => i.CargoItemId == second.Id);
        // Of the 5 units, 2 remain, so 3 were sold for 60 kg, which is 20 kg each. The 2 left are
        // therefore billed at 2 × 20 = 40 kg.
        Assert.Equal((2m, 40m), (billed.Quantity, billed.Weight));

        var customer = new Customer { Person = new Person { FullName = "مشتری" } };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        var dispatch = sp.GetRequiredService<ICargoDispatchService>();
        // The first line is closed, so even a draft requesting 1 unit of it must fail.
        await Assert.ThrowsAnyAsync<Exception>(() => dispatch.CreateDraftAsync(new()
        {
            CustomerId = customer.Id,
            Items = { new() { CargoItemId = item.Id, RequestedQuantity = 1 } }
        }));
    }

    [Fact]
    public async Task Grading_completion_raises_its_event_once()
    {
        var (_, result) = await ReceiveAsync(_host);
        using var scope = _host.Scope();
        var grading = scope.ServiceProvider.GetRequiredService<ICargoGradingService>();
        // FirstAsync without ordering may return either line, which is fine because both belong to
        // the one manifest.
        var item = await scope.ServiceProvider.GetRequiredService<TradingDbContext>().CargoItems.FirstAsync();

        await grading.SaveManifestGradingAsync(result.Id, new SaveManifestGradingDto
        {
            Rows = { new GradingShipperRowDto { CargoItemId = item.Id, Score = 8 } }
        });

        // The recorder saw this manifest's id exactly once, so saving the grading raised a single
        // event.
        Assert.Equal(new[] { result.Id }, _graded);
    }

    private class GradingRecorder(List<int> graded) : IIntegrationEventHandler<ManifestGradingCompletedEvent>
    {
        public Task HandleAsync(ManifestGradingCompletedEvent e)
        {
            graded.Add(e.ManifestId);
            return Task.CompletedTask;
        }
    }
}
