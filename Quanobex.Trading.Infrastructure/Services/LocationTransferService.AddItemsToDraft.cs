/*
 * Adds the requested cargo items to a draft location transfer, inside a semaphore kept per
 * transfer and a database transaction. It loads the transfer with its items and requires Draft
 * status, then calls LockCargoItemsAsync before it reads the cargo rows. Each request is checked
 * against remaining stock, decreases inventory, re-evaluates the manifest and appends a transfer
 * item. Saving and commit happen together, then a broadcast goes out; any exception rolls back and
 * is rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Shared.Kernel.Extensions;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class LocationTransferService : ILocationTransferService
    {
        public async Task AddItemsToDraftAsync(int id, List<TransferDraftItemDto> newItems, CancellationToken ct)
        {
            // قفل اختصاصی انتقال: تمام عملیاتِ افزودنِ ردیف به یک پیش\u200Cنویس با TransferId به ترتیب و اتمیک اجرا می\u200Cشوند.
            var transferLock = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            // The wait sits outside the try, so a cancelled wait never reaches the finally, and
            // Release runs only after the semaphore was acquired.
            await transferLock.WaitAsync(ct);
            try
            {
                using var trans = await _dbContext.Database.BeginTransactionAsync(ct);
                try
                {
                    var transfer = await _dbContext.LocationTransfers.Include(t => t.Items).FirstOrDefaultAsync(t => t.Id == id, ct);
                    // A missing transfer and a non-draft transfer raise the same generic
                    // exception.
                    if (transfer == null || transfer.Status != LocationTransferStatus.Draft) throw new Exception("پیش‌نویس نامعتبر است.");

                    // Lock and fetch requested cargo items
                    var itemIds = newItems.Select(i => i.CargoItemId).ToList();
                    await LockCargoItemsAsync(itemIds, ct);

                    var cargoItems = await _dbContext.CargoItems
                        .Include(ci => ci.Product)
                        .Include(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest)
                        .Include(ci => ci.CargoReception).ThenInclude(cr => cr.Source)
                        .Where(i => itemIds.Contains(i.Id))
                        .ToListAsync(ct);

                    // check requested quantity
                    bool allowNegative = await _settingService.GetValueAsync("SalesInvoice.AllowNegativeInventory", true, ct);
                    foreach (var dto in newItems)
                    {
                        // A request whose CargoItemId matches no loaded row is skipped without
                        // error, and a repeated ID decreases the same entity twice.
                        var c = cargoItems.FirstOrDefault(i => i.Id == dto.CargoItemId);
                        if (c != null)
                        {
                            // A non-null product setting overrides the global one; true is passed
                            // as the global setting's default value.
                            bool itemAllowNegative = c.Product.AllowNegativeInventory ?? allowNegative;
                            // A null requested amount counts as zero in the check, the decrease
                            // and the stored item.
                            decimal reqQ = dto.RequestedQuantity ?? 0;
                            decimal reqW = dto.RequestedWeight ?? 0;
                            
                            bool insufficient = false;
                            // Weight-controlled items with positive weight compare weight, for
                            // example RemainWeight 10 against reqW 12 is insufficient; otherwise
                            // quantity is compared only when Quantity is positive, so an item with
                            // zero weight and zero quantity is never insufficient.
                            if (c.ControlMethod == InventoryControlMethod.Weight && c.Weight > 0)
                            {
                                insufficient = c.RemainWeight < reqW;
                            }
                            else if (c.Quantity > 0)
                            {
                                insufficient = c.RemainQuantity < reqQ;
                            }

                            if (!itemAllowNegative && insufficient)
                            {
                                // The label falls back from source title to temporary shipper name
                                // to a fixed text, and uses the cargo date, else the manifest
                                // creation date.
                                string origin = c.CargoReception?.Source?.Title ?? c.CargoReception?.TemporaryShipperName ?? "نامشخص";
                                string title = string.IsNullOrWhiteSpace(c.Title) ? "" : " - " + c.Title;
                                string date = (c.CargoReception?.Manifest?.CargoDate ?? c.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString() ?? "";
                                string itemLabel = $"{origin}{title} ({date})";
                                throw new Exception($"موجودی کافی برای کالا ({itemLabel}) وجود ندارد.");
                            }

                            // Reached also when stock is short but negative inventory is allowed,
                            // so the flag is passed through.
                            c.DecreaseInventory(reqQ, reqW, itemAllowNegative);
                            c.CargoReception?.Manifest?.ReEvaluateStatus();

                            transfer.Items.Add(new LocationTransferItem {
                                CargoItemId = c.Id,
                                SentQuantity = reqQ,
                                SentWeight = reqW
                            });
                        }
                    }
                    // Saving precedes the commit so the inventory decreases and the new items
                    // commit together.
                    await _dbContext.SaveChangesAsync(ct);
                    await trans.CommitAsync(ct);
                    
                    // Notify all
                    await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferDraftUpdated");
                }
                catch (Exception)
                {
                    await trans.RollbackAsync(ct);
                    // A bare throw keeps the original exception and stack trace after the
                    // rollback.
                    throw;
                }
            }
            finally
            {
                transferLock.Release();
            }
        }
    }
}
