/*
 * Creates a draft transfer of cargo stock from the current trading location to another location,
 * taking the requested amounts out of each cargo item's inventory. The source location, a
 * generated transfer code and an expiry time taken from the transfer settings are set before any
 * database work. Inside one database transaction the requested cargo items are locked, then loaded
 * with their product, reception source and whole manifest. Each requested line is checked against
 * the stock remaining, taken out of inventory and added as a transfer item. Saving, committing and
 * a broadcast notification follow; on any exception the transaction is rolled back and the
 * exception rethrown.
 */
using System.Linq.Expressions;
using Dapper;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Drivers;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LocationTransferService : ILocationTransferService
{
    public async Task<object> CreateDraftAsync(CreateTransferDraftDto input, CancellationToken ct = default)
    {
        var currentLocationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(ct);

        // The source is always the resolved current location, so a matching destination is
        // rejected before a code is generated or a transaction opened.
        if (input.DestinationLocationId == currentLocationId)
            throw new Exception("مکان مبدا و مقصد نمی‌تواند یکسان باشد.");

        var transferCode = await GenerateTransferCodeAsync(ct);
        var settings = await _tradingSettingsService.GetLocationTransferSettingsAsync(ct);

        var transfer = new LocationTransfer
        {
            TransferCode = transferCode,
            SourceLocationId = currentLocationId,
            DestinationLocationId = input.DestinationLocationId,
            VehicleTypeId = input.VehicleTypeId,
            Status = LocationTransferStatus.Draft,
            ExpireAt = TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours)
        };

        // Each input line is handled on its own in the loop below, so a repeated cargo id gives
        // two decreases and two transfer items on the same loaded cargo entity.
        var itemIds = input.Items.Select(i => i.CargoItemId).ToList();

        using var trx = await _dbContext.Database.BeginTransactionAsync(ct);

        try
        {
            // 🔒 Lock
            await LockCargoItemsAsync(itemIds, ct);

            // Rows are read after locking. The manifest's receptions and their items are included
            // so ReEvaluateStatus works on the full manifest. AsSplitQuery loads the nested
            // includes in separate queries instead of one wide join.
            var cargoItems = await _dbContext.CargoItems
                .Include(c => c.Product)
                .Include(c => c.CargoReception).ThenInclude(r => r.Source)
                .Include(c => c.CargoReception)
                    .ThenInclude(r => r.Manifest)
                        .ThenInclude(m=> m.Receptions)
                            .ThenInclude(r => r.Items)
                .AsSplitQuery()
                .Where(i => itemIds.Contains(i.Id))
                .ToListAsync(ct);

            // This global value is used only when the product's own AllowNegativeInventory is
            // null; it defaults to true if the setting is absent.
            var allowNegative = await _settingService.GetValueAsync("SalesInvoice.AllowNegativeInventory", true, ct);

            foreach (var dto in input.Items)
            {
                var cargo = cargoItems.FirstOrDefault(i => i.Id == dto.CargoItemId)
                            ?? throw new Exception("کالا یافت نشد.");

                var allowNeg = cargo.Product.AllowNegativeInventory ?? allowNegative;
                // A missing quantity or weight counts as zero, both in the check and in the
                // decrease.
                var reqQty = dto.RequestedQuantity ?? 0;
                var reqWeight = dto.RequestedWeight ?? 0;


                var hasInsufficient = false;
                // Weight-controlled items with positive weight are checked by weight alone, others
                // by quantity when it is positive; items with neither are never insufficient.
                // Example: RemainWeight 40 with RequestedWeight 50 is insufficient.
                if (cargo.ControlMethod == InventoryControlMethod.Weight && cargo.Weight > 0)
                    hasInsufficient = cargo.RemainWeight < reqWeight;
                else if (cargo.Quantity > 0)
                    hasInsufficient = cargo.RemainQuantity < reqQty;

                if (!allowNeg && hasInsufficient)
                {
                    // The error names the supplier by source title, then temporary shipper name,
                    // then a fixed fallback, with the cargo title and manifest date appended.
                    var supplierName = cargo.CargoReception?.Source?.Title ?? cargo.CargoReception?.TemporaryShipperName ?? "نامشخص";
                    var title = string.IsNullOrWhiteSpace(cargo.Title) ? "" : $" - {cargo.Title}";
                    var manifestDate = cargo.CargoReception?.Manifest?.CargoDate
                                       ?? cargo.CargoReception?.Manifest?.CreatedAt;
                    var manifestDateStr = manifestDate?.ToPersianDateString() ?? "";
                    var entityName = $"{supplierName}{title} ({manifestDateStr})";

                    throw new Exception($"موجودی کافی برای کالا ({entityName}) وجود ندارد.");
                }

                cargo.DecreaseInventory(
                    reqQty,
                    reqWeight,
                    allowNeg
                );
                // آپدیت وضعیت Manifest مربوطه
                cargo.CargoReception?.Manifest?.ReEvaluateStatus();
                transfer.Items.Add(new LocationTransferItem
                {
                    CargoItemId = cargo.Id,
                    SentQuantity = reqQty,
                    SentWeight = reqWeight
                });
            }

            // The transfer and all its items are added once, after every line passes, so they are
            // saved together.
            _dbContext.LocationTransfers.Add(transfer);

            await _dbContext.SaveChangesAsync(ct);
            await trx.CommitAsync(ct);

            // The notification goes out only after the commit.
            await _appNotificationService.SendToAllAsync(
                "InventoryUpdated",
                "LocationTransferDraftCreated"
            );

            return new
            {
                transfer.Id,
                transfer.TransferCode,
                transfer.CreatedAt
            };
        }
        catch (Exception ex)
        {
            // Rolling back discards the inventory decreases and the new transfer, so a failure on
            // any line leaves stock unchanged.
            await trx.RollbackAsync(ct);
            throw;
        }
    }
}
