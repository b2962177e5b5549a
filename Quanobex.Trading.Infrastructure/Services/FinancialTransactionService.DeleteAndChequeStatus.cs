/*
 * Deletes financial transactions, changes cheque status, stores document links, computes bank fees
 * and builds a daily cash report. The main path is deletion. It checks guards and permissions,
 * queues legacy deletions, restores the source cheque or freight request, removes the row and
 * saves. After that it recalculates the linked sales invoice or cargo manifest, each with its own
 * save. Deletion and cheque status changes both treat any non-deleted transaction whose
 * SourceTransactionId points at a cheque as a spend of that cheque. Both then broadcast a
 * "LookupDataChanged" notification for "Finance".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class FinancialTransactionService : IFinancialTransactionService
    {
        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            // An unknown id returns quietly without any notification. Only a found transaction
            // goes through the guards below.
            var trx = await _dbContext.FinancialTransactions.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (trx != null)
            {
                // تایید وضعیت چک خروجی مالی
                if (await _dbContext.FinancialTransactions.AnyAsync(x => x.SourceTransactionId == id && !x.IsDeleted, ct))
                {
                    throw new Exception("این چک خرج شده است. برای حذف آن، ابتدا باید تراکنش خرج چک را لغو کنید.");
                }

                // A null permission set becomes an empty list, so every permission check below
                // fails and only the checks that need no permission can pass.
                var userPerms = _currentUserService.Permissions ?? new List<string>();

                // بررسی مهلت مجازی ویرایش/حذف
                var graceHours = await _moduleSettingService.GetValueAsync<int>("System.DocumentEditGraceHours", 24, ct);
                // Example: with the default grace of 24 hours, a transaction created 30 hours ago
                // has 30 elapsed hours, which is more than 24, so it counts as expired.
                var elapsed = _dateTime.Now - trx.CreatedAt;
                bool isExpired = elapsed.TotalHours > graceHours;

                // The deadline only applies to Success transactions. Other statuses can be deleted
                // at any age, and either permission named here lifts the limit.
                if (trx.Status == PaymentStatus.Success && isExpired && !userPerms.Contains("Trading:Finance:Finalized:Delete") && !userPerms.Contains("SuperAdmin"))
                {
                    throw new Exception($"مهلت مجاز حذف این تراکنش مالی ({graceHours} ساعت) به پایان رسیده است. جهت ابطال آن نیازمند دسترسی مدیریت هستید.");
                }

                // اعتبارسنجی دسترسی فاکتور فروش
                if (trx.SalesInvoiceId.HasValue && !userPerms.Contains("Trading:Pos:View") && !userPerms.Contains("Trading:SingleSale:View") && !userPerms.Contains("SuperAdmin"))
                {
                    // Any one of the two sale-view permissions or SuperAdmin is enough to delete a
                    // transaction tied to an invoice.
                    throw new Exception("شما دسترسی لازم برای حذف تراکنش‌های مرتبط با فاکتور فروش را ندارید.");
                }

                // اعتبارسنجی دسترسی تسویه کرایه پذیرش بار
                if (trx.CargoManifestId.HasValue && !userPerms.Contains("Trading:ManifestFreight:Create") && !userPerms.Contains("SuperAdmin"))
                {
                    throw new Exception("شما دسترسی لازم برای حذف کرایه و هزینه‌های پذیرش بار را ندارید.");
                }

                // ذخیره اطلاعات جهت لغو ضربدری مجدد
                var invoiceId = trx.SalesInvoiceId;
                // These values are copied before Remove and SaveChanges, so the follow-up steps
                // after the save use plain local values rather than the removed entity.
                var manifestId = trx.CargoManifestId;
                var trackingCode = trx.TrackingCode;

                // صف همگام‌سازی پاردار برای حذف فیزیکی در اکسس
                if (trx.LegacyPardarId > 0)
                {
                    // On a nullable id, "> 0" is false for null, so only transactions that have a
                    // legacy id are queued. The primary legacy row is tagged "InternalTransfer"
                    // for transfers and "ParDar" otherwise.
                    if (trx.Direction == TransactionDirection.InternalTransfer)
                    {
                        _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "InternalTransfer", LegacyId = trx.LegacyPardarId.Value });
                    }
                    else
                    {
                        _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = trx.LegacyPardarId.Value });
                    }
                }
                // ✅ صف همگام‌سازی پاردار برای ردیف دوم (طرف مقابل در انتقال بین حساب‌ها در اکسس)
                if (trx.LegacyPardarId2 > 0)
                {
                    // The second and third legacy rows are always queued as "ParDar", whatever the
                    // direction.
                    _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = trx.LegacyPardarId2.Value });
                }
                // ✅ صف همگام‌سازی پاردار برای ردیف سوم (کارمزد بانکی در اکسس)
                if (trx.LegacyPardarId3 > 0)
                {
                    _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = trx.LegacyPardarId3.Value });
                }

                // ─────────────────────────────────────────────────
                // ✅ بازگردانی صحیح چک‌های مصرف‌شده (Consumed) پس از حذف تراکنش خرج
                // ─────────────────────────────────────────────────
                if (trx.Method == PaymentMethod.EndorsedCheque)
                {
                    // اگر این تراکنش از نوع خرج چک باشد (ChequeExpense) و به چک منبع وصل باشد
                    if (trx.SourceTransactionId.HasValue)
                    {
                        // The parent cheque becomes Available again. This change and every queue
                        // entry above are committed by the same SaveChangesAsync as the removal.
                        var sourceTrx = await _dbContext.FinancialTransactions.FindAsync(new object[] { trx.SourceTransactionId.Value }, ct);
                        if (sourceTrx != null)
                        {
                            sourceTrx.ChequeStatus = ChequeStatus.Available;
                        }
                    }
                }

                // ✅ بازنشانی وضعیت تسویه درخواست حواله کرایه‌بر (در صورت حذف تراکنش خرجِ آن)
                if (trx.FreightPaymentRequestId.HasValue)
                {
                    // Items must be loaded, because the loop below clears legacy ids on each item.
                    var request = await _dbContext.FreightPaymentRequests
                        .Include(r => r.Items)
                        .FirstOrDefaultAsync(r => r.Id == trx.FreightPaymentRequestId.Value, ct);

                    if (request != null)
                    {
                        // The request goes back to Approved and is marked unsynced, so it can be
                        // settled and synced again. Each legacy id is queued for deletion and then
                        // nulled, so it is not queued a second time.
                        request.Status = FreightPaymentRequestStatus.Approved;
                        request.IsSyncedToLegacy = false;

                        if (request.LegacyPardarId > 0)
                        {
                            _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = request.LegacyPardarId.Value });
                            request.LegacyPardarId = null;
                        }
                        foreach (var ri in request.Items)
                        {
                            if (ri.LegacyPardarId > 0)
                            {
                                _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = ri.LegacyPardarId.Value });
                                ri.LegacyPardarId = null;
                            }
                        }
                    }
                }

                // حذف تراکنش مورد نظر کاربر
                _dbContext.FinancialTransactions.Remove(trx);
                // The deletion is committed here. The invoice and manifest updates below run their
                // own saves afterwards, so if one of them fails the deletion stays in place.
                await _dbContext.SaveChangesAsync(ct);

                // به‌روزرسانی تسویه و وضعیت خودکار فاکتور فروش
                if (invoiceId.HasValue)
                {
                    // The invoice status is recalculated after the save, so it no longer sees the
                    // removed payment.
                    await UpdateInvoiceStatusAsync(invoiceId.Value, ct);
                    await _dbContext.SaveChangesAsync(ct);
                }

                // به‌روزرسانی فیلدهای کرایه پذیرش بار
                if (manifestId.HasValue)
                {
                    var manifest = await _dbContext.CargoManifests.FirstOrDefaultAsync(m => m.Id == manifestId.Value, ct);
                    // A manifest without a tracking code is left unchanged. An unrecognised code
                    // zeroes nothing but still rebuilds the totals below.
                    if (manifest != null && trackingCode != null)
                    {
                        if (trackingCode == "Manifest_DriverPay_Cash")
                        {
                            manifest.DriverPayCashAmount = 0;
                        }
                        else if (trackingCode == "Manifest_DriverPay_Transfer")
                        {
                            manifest.DriverPayTransferAmount = 0;
                            manifest.DriverPayTransferBankAccountId = null;
                        }
                        else if (trackingCode == "Manifest_LaborPay")
                        {
                            manifest.LaborCost = 0;
                        }
                        else if (trackingCode == "Manifest_UnloadPay")
                        {
                            manifest.UnloadingCost = 0;
                        }
                        else if (trackingCode.StartsWith("Manifest_TipPay_"))
                        {
                            // This query runs after the first save, so it sums only the tip
                            // payments still on the manifest. Example: tips of 50,000 and 30,000,
                            // with the 30,000 one deleted, leave TippingCost at 50,000.
                            var tippings = await _dbContext.FinancialTransactions
                                .Where(t => t.CargoManifestId == manifest.Id && t.TrackingCode != null && t.TrackingCode.StartsWith("Manifest_TipPay_") && !t.IsDeleted)
                                .ToListAsync(ct);
                            manifest.TippingCost = tippings.Sum(t => t.Amount);
                        }

                        // Both totals are rebuilt from their parts. Example: cash just zeroed,
                        // transfer 200, labor 50, unloading 30 and tipping 20 give DriverPayAmount
                        // 200 and FreightAmount 300.
                        manifest.DriverPayAmount = manifest.DriverPayCashAmount + manifest.DriverPayTransferAmount;
                        manifest.FreightAmount = manifest.DriverPayAmount + manifest.LaborCost + manifest.UnloadingCost + manifest.TippingCost;
                        manifest.IsSyncedToLegacy = false;

                        await _dbContext.SaveChangesAsync(ct);
                    }
                }

                // This is reached only when the transaction was found and every guard passed.
                await _appNotificationService.SendToAllAsync("LookupDataChanged", "Finance");
            }
        }

        /// <summary>
        /// Updates a cheque's status, settlement date, bank account and description, then flags it
        /// for legacy sync and notifies clients.
        /// </summary>
        public async Task ChangeChequeStatusAsync(int id, ChangeChequeStatusDto input, CancellationToken ct = default)
        {
            var trx = await _dbContext.FinancialTransactions.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (trx == null)
                throw new Exception("چک یافت نشد.");

            // Both plain and endorsed cheques can change status. Any other payment method is
            // rejected.
            if (trx.Method != PaymentMethod.Cheque && trx.Method != PaymentMethod.EndorsedCheque)
                throw new Exception("این تراکنش چک نیست.");

            // اعتبارسنجی ضد خرج مضاعف: اگر چک خرج شده، اجازه تغییر وضعیت وجود ندارد
            if (await _dbContext.FinancialTransactions.AnyAsync(x => x.SourceTransactionId == id && !x.IsDeleted, ct))
            {
                // When the cheque already has an active spend, any status other than Endorsed is
                // refused here, and Endorsed itself is refused just below. So no status change is
                // possible until the spending transaction is removed.
                if (input.Status != ChequeStatus.Endorsed)
                {
                    throw new Exception("این چک خرج شده است. برای تغییر وضعیت، ابتدا باید تراکنش خرج چک را لغو کنید.");
                }
            }

            if (input.Status == ChequeStatus.Endorsed)
            {
                throw new Exception("برای خرج کردن چک باید از دکمه «ثبت چک جدید» استفاده کرده و نوع را روی «خرج چک» بگذارید.");
            }

            // اعتبارسنجی: الزام ثبت حساب بانکی و تاریخ برای وضعیت‌های حساس (پاس شده یا وصول شده)
            if (input.Status == ChequeStatus.Passed || input.Status == ChequeStatus.Bounced || input.Status == ChequeStatus.Endorsed)
            {
                // A bank account is required only when a received cheque is marked Passed. Bounced
                // cheques and paid cheques can omit it.
                if (!input.SystemBankAccountId.HasValue && trx.Direction == TransactionDirection.Receipt)
                {
                    if (input.Status == ChequeStatus.Passed)
                    {
                        throw new Exception("برای اعلام وصول یا در جریان وصول چک دریافتی، انتخاب حساب بانکی الزامی است.");
                    }
                }

                // Passed and Bounced both require a settlement date.
                if (!input.SettlementDate.HasValue)
                {
                    throw new Exception("ثبت تاریخ عملیات الزامی است.");
                }
            }

            // The status is written only after every check has passed.
            trx.ChequeStatus = input.Status;
            
            if (input.Status == ChequeStatus.Passed || input.Status == ChequeStatus.Bounced || input.Status == ChequeStatus.Endorsed)
            {
                // The bank account is overwritten only for Passed with a value supplied, so a
                // Bounced cheque keeps its earlier account.
                trx.SettlementDate = input.SettlementDate;
                // حفظ جستجوی بانک
                if (input.SystemBankAccountId.HasValue && (input.Status == ChequeStatus.Passed))
                {
                    trx.SystemBankAccountId = input.SystemBankAccountId;
                }
            }
            else
            {
                // Any other status clears the settlement date, so returning a cheque to a pending
                // state removes its earlier settlement.
                trx.SettlementDate = null;
            }
            
            if (!string.IsNullOrWhiteSpace(input.Description))
            {
                // New text is appended with " - " rather than replacing the old text. Example:
                // "Received" plus "Bounced at bank" gives "Received - Bounced at bank".
                trx.Description = string.IsNullOrWhiteSpace(trx.Description) ? input.Description : $"{trx.Description} - {input.Description}";
            }

            // The change is flagged for legacy sync again.
            trx.IsSyncedToLegacy = false;
            await _dbContext.SaveChangesAsync(ct);
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Finance");
        }

        /// <summary>
        /// Replaces the stored document list as a whole.
        /// </summary>
        public async Task UpdateDocumentsAsync(int id, List<string> documentUrls, CancellationToken ct = default)
        {
            var trx = await _dbContext.FinancialTransactions.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (trx == null)
                throw new Exception("تراکنش یافت نشد.");

            // A null list is stored as an empty JSON array, not as null.
            trx.DocumentUrls = JsonSerializer.Serialize(documentUrls ?? new List<string>());
            await _dbContext.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Returns the bank fee for an amount, using the first fee rule of the transaction type.
        /// The result is zero when there is no type or no rule.
        /// </summary>
        public async Task<decimal> CalculateFeeAsync(int? transactionTypeId, decimal amount, CancellationToken ct = default)
        {
            if (!transactionTypeId.HasValue)
                return 0;

            // The query has no ordering, so if a type has several rules, which one is returned is
            // not fixed.
            var ruleEntity = await _dbContext.BankTransactionFeeRules
                .Where(r => r.TransactionTypeId == transactionTypeId.Value)
                .FirstOrDefaultAsync(ct);

            if (ruleEntity == null)
                return 0;

            // طبق محاسبات پاردار:
            decimal fee = ruleEntity.FixedAmount + (amount * ruleEntity.Percentage);
            
            // Each started step beyond the first StepAmount adds StepFee, with the percentage read
            // as a fraction of the amount. Example: fixed 500, percentage 0, StepAmount 1,000,000,
            // StepFee 200 and amount 2,500,000 give ceil(1.5) = 2 steps, so the fee is 500 + 400 =
            // 900.
            if (ruleEntity.StepAmount > 0 && amount > ruleEntity.StepAmount)
            {
                var steps = Math.Ceiling((amount - ruleEntity.StepAmount) / ruleEntity.StepAmount);
                fee += steps * ruleEntity.StepFee;
            }

            // A zero minimum or maximum means no bound. The maximum is applied last, so it wins if
            // the minimum is larger.
            if (ruleEntity.MinAmount > 0 && fee < ruleEntity.MinAmount)
                fee = ruleEntity.MinAmount;
                
            if (ruleEntity.MaxAmount > 0 && fee > ruleEntity.MaxAmount)
                fee = ruleEntity.MaxAmount;

            // Math.Round with no mode uses banker's rounding. Example: 900.5 becomes 900 and 901.5
            // becomes 902.
            return Math.Round(fee, 0);
        }

        public async Task<DailyFinancialReportDto> GetDailyReportAsync(DateTime date, CancellationToken ct = default)
        {
            // The resolved location is awaited but not used in the queries below.
            await _tradingLocationResolver.ResolveCurrentLocationIdAsync(ct);

            var startOfDay = date.Date;
            // The day runs from midnight to the last tick before the next midnight, with both ends
            // inclusive.
            var endOfDay = date.Date.AddDays(1).AddTicks(-1);

            // Only successful transactions are counted, and internal transfers are excluded so
            // moving money between accounts does not count as income.
            var allTodayTrxs = await _dbContext.FinancialTransactions
                .Include(x => x.SystemBankAccount)
                .Include(x => x.TransactionType)
                .Where(x => x.TransactionDate >= startOfDay && x.TransactionDate <= endOfDay && x.Direction != TransactionDirection.InternalTransfer && x.Status == PaymentStatus.Success)
                .ToListAsync(ct);

            // Labor is summed from invoices finalized that day, not from transactions, leaving out
            // drafts and canceled invoices.
            var totalLabor = await _dbContext.SalesInvoices
                .Where(x => x.FinalizedAt >= startOfDay && x.FinalizedAt <= endOfDay && x.Status != SalesInvoiceStatus.Draft && x.Status != SalesInvoiceStatus.Canceled)
                .SumAsync(x => x.WorkerFee, ct);

            var report = new DailyFinancialReportDto
            {
                TotalLabor = totalLabor
            };

            // Transaction types whose title contains this phrase are counted as card-to-card.
            var c2cTypes = await _dbContext.TransactionTypes
                .Where(t => t.Title.Contains("کارت به کارت"))
                .Select(t => t.Id)
                .ToListAsync(ct);

            var transferTypes = await _dbContext.TransactionTypes
                .Where(t => t.BaseMethod == PaymentMethod.Transfer)
                .Select(t => t.Id)
                .ToListAsync(ct);

            report.C2CTypeIds = c2cTypes;
            // Card-to-card types are removed from the transfer list, so each type id is in only
            // one of the two lists.
            report.TransferTypeIds = transferTypes.Except(c2cTypes).ToList();

            foreach (var t in allTodayTrxs)
            {
                // Transactions whose tracking codes mark invoice worker fees or discounts are
                // skipped, so they are not counted again in the totals.
                if (!string.IsNullOrEmpty(t.TrackingCode) && (t.TrackingCode.StartsWith("Invoice_Worker_") || t.TrackingCode.StartsWith("Invoice_Discount_")))
                    continue;

                var method = t.Method;
                var isIn = t.Direction == TransactionDirection.Receipt;

                if (method == PaymentMethod.Cash)
                {
                    // Cash is counted in both directions. POS, transfer and cheque are counted
                    // only for receipts, so payments by those methods do not appear.
                    if (isIn) report.TotalCashIn += t.Amount;
                    else report.TotalCashOut += t.Amount;
                }
                else if (method == PaymentMethod.Pos && isIn)
                {
                    report.TotalPos += t.Amount;
                    // تفکیک مبالغ کارتخوان به تفکیک حساب‌های بانکی
                    AddToReportDetails(report.PosDetails, t.SystemBankAccountId, t.SystemBankAccount?.Title ?? t.SystemBankAccountId?.ToString() ?? "نامشخص", t.Amount);
                }
                else if (method == PaymentMethod.Transfer && isIn)
                {
                    // A transfer goes to the card-to-card total only when its type id is in the
                    // list loaded above. Otherwise it counts as an ordinary transfer.
                    if (t.TransactionTypeId.HasValue && c2cTypes.Contains(t.TransactionTypeId.Value))
                    {
                        report.TotalC2C += t.Amount;
                    }
                    else
                    {
                        report.TotalTransfer += t.Amount;
                    }
                }
                else if (method == PaymentMethod.Cheque && isIn)
                {
                    report.TotalCheque += t.Amount;
                }
            }

            // Cheques are left out of the balance. Example: cash in 1,000, POS 500, card-to-card
            // 200, transfer 100 and cash out 300 give 1,500, whatever the cheque total.
            report.Balance = (report.TotalCashIn + report.TotalPos + report.TotalC2C + report.TotalTransfer) - report.TotalCashOut;
            return report;
        }
    }
}
