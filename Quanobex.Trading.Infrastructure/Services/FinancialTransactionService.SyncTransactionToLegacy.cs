/*
 * Pushes one financial transaction to the legacy system, unless the "Finance.EnableLegacySync"
 * setting is false. Related person, shipper source and bank accounts that are not loaded are
 * fetched by id. For transfers, the legacy id of the counterpart transaction is looked up. Legacy
 * account and person codes are read from global settings. Everything then goes to the legacy
 * gateway. The transaction is flagged as synced and saved only after the gateway call returns, so
 * an exception there leaves the flag unset.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class FinancialTransactionService : IFinancialTransactionService
{
    public async Task SyncTransactionToLegacyAsync(FinancialTransaction trx, CancellationToken ct = default)
    {
        bool enableSync = await _moduleSettingService.GetValueAsync<bool>("Finance.EnableLegacySync", true, ct);
        // When sync is disabled nothing is written, and IsSyncedToLegacy and SyncedAt stay
        // unchanged.
        if (!enableSync) return;

        // Each navigation is loaded only when it is null but its id is set; if FindAsync finds no
        // row, the property stays null.
        if (trx.Person == null && trx.PersonId.HasValue)
        {
            trx.Person = await _dbContext.Persons.FindAsync(new object[] { trx.PersonId.Value }, ct);
        }
        if (trx.ShipperSource == null && trx.ShipperSourceId.HasValue)
        {
            trx.ShipperSource = await _dbContext.ShipperSources.FindAsync(new object[] { trx.ShipperSourceId.Value }, ct);
        }
        if (trx.SystemBankAccount == null && trx.SystemBankAccountId.HasValue)
        {
            trx.SystemBankAccount = await _dbContext.SystemBankAccounts.FindAsync(new object[] { trx.SystemBankAccountId.Value }, ct);
        }
        // The destination account matters only for internal transfers, so it is not loaded for
        // other directions.
        if (trx.Direction == TransactionDirection.InternalTransfer && trx.DestinationBankAccount == null && trx.DestinationBankAccountId.HasValue)
        {
            trx.DestinationBankAccount = await _dbContext.SystemBankAccounts.FindAsync(new object[] { trx.DestinationBankAccountId.Value }, ct);
        }

        int? legacyTargetTransactionId = null;
        // A transfer linked to a source transaction passes that counterpart's LegacyPardarId; the
        // value is null if the counterpart is missing or has no legacy id.
        if (trx.Method == PaymentMethod.Transfer && trx.SourceTransactionId.HasValue)
        {
            // AsNoTracking keeps the counterpart out of the change tracker, so the
            // SaveChangesAsync below does not touch it.
            var counterpart = await _dbContext.FinancialTransactions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == trx.SourceTransactionId.Value, ct);
            legacyTargetTransactionId = counterpart?.LegacyPardarId;
        }

        // ✨ خواندن کدهای عددی مجازی و اختصاصی سیستم لگسی از فایل تنظیمات ✨
        var legacyCodes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), ct);
        int cashAccountId = legacyCodes.CashAccount.Id;
        int discountAccountId = legacyCodes.DiscountAccount.Id;
        int transferPersonId = legacyCodes.TransferPerson.Id;

        // انتقال به لایه زیرساخت
        await _legacyGateway.UpsertFinancialTransactionToLegacyAsync(
            trx,
            cashAccountId,
            discountAccountId,
            transferPersonId,
            legacyTargetTransactionId,
            ct);

        trx.IsSyncedToLegacy = true;
        trx.SyncedAt = TrueAppTime.TehranTime; // ✨ ۱. ذخیره زمان دقیق همگام‌سازی ✨
        // This saves the flag, the timestamp and any other pending changes in the same context.
        await _dbContext.SaveChangesAsync(ct);
    }
}
