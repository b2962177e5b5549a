/*
 * Edits a stored financial transaction in place after a series of checks: the record must exist,
 * no live transaction may reference it as its source, the amount and the required account and
 * cheque fields must be present, and the user must hold the right permissions for old finalized
 * records and for records linked to invoices or manifests. Once the checks pass, the input values
 * are copied onto the entity and saved. The old and new sales invoices are then refreshed through
 * UpdateInvoiceStatusAsync. When the record is linked to a cargo manifest, the manifest's cost
 * totals are rebuilt from it. The input DTO is modified along the way, and a change notification
 * goes out at the end.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class FinancialTransactionService : IFinancialTransactionService
    {
        /// <summary>
        /// Every rejection throws a plain Exception with a message for the user, and all of them
        /// happen before any field of trx is assigned, so a failed edit leaves the entity
        /// untouched. The input object may still have been altered by then.
        /// </summary>
        public async Task UpdateAsync(int id, CreateFinancialTransactionDto input, CancellationToken ct = default)
        {
            // The text fields go through ToPersianString before validation and storage, and the
            // null-conditional operator keeps null values as null.
            input.Description = input.Description?.ToPersianString();
            input.ChequeBankName = input.ChequeBankName?.ToPersianString();
            input.ChequeBranchName = input.ChequeBranchName?.ToPersianString();
            input.ChequeIssuerName = input.ChequeIssuerName?.ToPersianString();

            var trx = await _dbContext.FinancialTransactions.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (trx == null) throw new Exception("تراکنش یافت نشد.");

            // A non-deleted row pointing here through SourceTransactionId, such as a cheque that
            // has been spent onward, locks this record until that row is removed.
            bool hasSpentChildren = await _dbContext.FinancialTransactions.AnyAsync(x => x.SourceTransactionId == id && !x.IsDeleted, ct);
            if (hasSpentChildren) throw new Exception("این چک خرج شده است. برای ویرایش، ابتدا باید تراکنش خرج چک را لغو کنید.");

            // A missing amount counts as 0. For example, Cash with Amount null gives 0 <= 0 and is
            // rejected. Cheque and EndorsedCheque are exempt, so they may be saved with a zero or
            // null amount.
            if ((input.Amount ?? 0) <= 0 && input.Method != PaymentMethod.EndorsedCheque && input.Method != PaymentMethod.Cheque)
                throw new Exception("مبلغ باید بیشتر از صفر باشد.");

            var userPerms = _currentUserService.Permissions ?? new List<string>();
            // The grace window comes from module settings and defaults to 24. For example, a
            // record created 25 hours ago gives 25 > 24, so the time has expired.
            int editGraceHours = await _moduleSettingService.GetValueAsync<int>("System.DocumentEditGraceHours", 24, ct);
            bool isTimeExpired = (_dateTime.Now - trx.CreatedAt).TotalHours > editGraceHours;

            // Only Success records are time-locked, and records in any other status stay editable
            // at any age. Past the window, either the finalized-edit permission or SuperAdmin
            // allows the edit.
            if (trx.Status == PaymentStatus.Success && isTimeExpired && !userPerms.Contains("Trading:Finance:Finalized:Edit") && !userPerms.Contains("SuperAdmin"))
                throw new Exception($"مهلت مجاز ویرایش این تراکنش مالی ({editGraceHours} ساعت) به پایان رسیده است. جهت اعمال تغییرات نیازمند دسترسی مدیریت هستید.");

            // These link checks read the stored trx links, not the input, so sending different
            // link ids does not avoid them.
            if (trx.SalesInvoiceId.HasValue && !userPerms.Contains("Trading:Pos:View") && !userPerms.Contains("Trading:SingleSale:View") && !userPerms.Contains("SuperAdmin"))
                throw new Exception("شما دسترسی لازم برای ویرایش تراکنش‌های مرتبط با فاکتور فروش را ندارید.");

            if (trx.CargoManifestId.HasValue && !userPerms.Contains("Trading:ManifestFreight:Create") && !userPerms.Contains("SuperAdmin"))
                throw new Exception("شما دسترسی لازم برای ویرایش کرایه و هزینه‌های پذیرش بار را ندارید.");

            // This block runs only when the endorsed cheque names a source. The source cannot
            // change, and the cheque details are copied from the source row instead of being taken
            // from the client.
            if (input.Method == PaymentMethod.EndorsedCheque && input.SourceTransactionId.HasValue)
            {
                if (trx.SourceTransactionId != input.SourceTransactionId)
                    throw new Exception("تغییر چک مرجع در سند ویرایش مجاز نیست. لطفاً این تراکنش را حذف کرده و خرج چک جدیدی ثبت کنید.");

                var srcTrx = await _dbContext.FinancialTransactions
                    .Include(x => x.Person)
                    .Include(x => x.ShipperSource)
                    .FirstOrDefaultAsync(x => x.Id == input.SourceTransactionId.Value, ct);

                if (srcTrx != null)
                {
                    input.ChequeNumber = srcTrx.ChequeNumber;
                    input.ChequeBankName = srcTrx.ChequeBankName;
                    input.ChequeBranchName = srcTrx.ChequeBranchName;
                    input.ChequeDueDate = srcTrx.ChequeDueDate;
                    // The issuer name falls back from the source's own issuer, to its person's
                    // FullName, to its shipper source Title. If all of these are null, it stays
                    // null.
                    input.ChequeIssuerName = srcTrx.ChequeIssuerName ?? srcTrx.Person?.FullName ?? srcTrx.ShipperSource?.Title;
                    input.ChequeStatus = ChequeStatus.Delivered;
                }
            }

            // An internal transfer needs two different accounts. Other directions need only the
            // source account, and only for Cash, Pos, or a Cheque in the Passed or InProgress
            // state.
            if (input.Direction == TransactionDirection.InternalTransfer)
            {
                if (input.SystemBankAccountId == null || input.DestinationBankAccountId == null) throw new Exception("مشخص کردن حساب مبدأ و مقصد برای انتقال داخلی الزامی است.");
                if (input.SystemBankAccountId == input.DestinationBankAccountId) throw new Exception("حساب مبدأ و مقصد نمی‌توانند یکسان باشند.");
            }
            else
            {
                if (input.Method == PaymentMethod.Cash || input.Method == PaymentMethod.Pos ||
                   ((input.Method == PaymentMethod.Cheque) && (input.ChequeStatus == ChequeStatus.Passed || input.ChequeStatus == ChequeStatus.InProgress)))
                {
                    // An id of zero or below is treated the same as a missing one.
                    if (input.SystemBankAccountId == null || input.SystemBankAccountId <= 0) throw new Exception("انتخاب حساب بانکی/دستگاه کارتخوان در این وضعیت الزامی است.");
                }
            }

            // --- Cheque Validations on Update ---
            if (input.Method == PaymentMethod.Cheque)
            {
                if (string.IsNullOrWhiteSpace(input.ChequeNumber)) throw new Exception("شماره چک الزامی است.");
                if (input.ChequeDueDate == null) throw new Exception("تاریخ سررسید چک الزامی است.");
                // The issuing bank is required only for received cheques, and the national code
                // only for paid ones.
                if (input.Direction == TransactionDirection.Receipt && string.IsNullOrWhiteSpace(input.ChequeBankName)) throw new Exception("وارد کردن بانک صادرکننده چک الزامی است.");
            }

            if (input.Method == PaymentMethod.Cheque)
            {
                if (input.Direction == TransactionDirection.Payment && string.IsNullOrWhiteSpace(input.ChequeIssuerNationalCode))
                    throw new Exception("ثبت کد/شناسه ملی گیرنده برای صدور چک پرداختی الزامی است.");
            }

            if (input.Method == PaymentMethod.Cheque || input.Method == PaymentMethod.EndorsedCheque)
            {
                // A cheque needs a person or shipper source with a positive id. Without one, it
                // passes only when the input names a sales invoice that has a CustomerId or cannot
                // be found. With no invoice at all, it is rejected.
                if ((input.PersonId == null || input.PersonId <= 0) && (input.ShipperSourceId == null || input.ShipperSourceId <= 0))
                {
                    if (input.SalesInvoiceId != null)
                    {
                        var salesInv = await _dbContext.SalesInvoices.FindAsync(new object[] { input.SalesInvoiceId.Value }, ct);
                        if (salesInv != null && salesInv.CustomerId == null)
                            throw new Exception("ثبت چک برای مشتری متفرقه مجاز نمی‌باشد.");
                    }
                    else
                        throw new Exception("ثبت چک مستلزم مشخص بودن طرف حساب است.");
                }
            }

            // A missing date falls back to the stored one. If the resolved value falls on the
            // stored calendar day, the exact stored timestamp is kept. If it falls on today's
            // TehranTime date, the current TehranTime is used. Otherwise the sent value is used as
            // it is.
            DateTime targetDate = input.TransactionDate ?? trx.TransactionDate;
            if (targetDate.Date == trx.TransactionDate.Date)
            {
                targetDate = trx.TransactionDate; // Preserve exact time if only date part was sent
            }
            else if (targetDate.Date == TrueAppTime.TehranTime.Date)
            {
                targetDate = TrueAppTime.TehranTime; // Grab current time for today
            }

            // For invoice-linked or manifest-linked records, the counterparty, direction and links
            // are overwritten with the stored values, so an edit cannot change them.
            if (trx.SalesInvoiceId != null || trx.CargoManifestId != null)
            {
                input.PersonId = trx.PersonId;
                input.ShipperSourceId = trx.ShipperSourceId;
                input.Direction = trx.Direction;
                input.SalesInvoiceId = trx.SalesInvoiceId;
                input.CargoManifestId = trx.CargoManifestId;
            }

            // The fee is recalculated on every edit from the type and the unrounded amount, even
            // though the stored Amount is rounded on the next lines.
            decimal calcFeeAmount = await CalculateFeeAsync(input.TransactionTypeId, input.Amount ?? 0, ct);

            trx.Direction = input.Direction;
            trx.Method = input.Method;
            trx.TransactionTypeId = input.TransactionTypeId;
            // Math.Round with no mode rounds half to even. For example, 1500.5 becomes 1500 and
            // 1501.5 becomes 1502.
            trx.Amount = Math.Round(input.Amount ?? 0, 0);
            trx.FeeAmount = calcFeeAmount;
            // A null, zero or negative id fails the > 0 test and is stored as null.
            trx.PersonId = input.PersonId > 0 ? input.PersonId : null;
            trx.ShipperSourceId = input.ShipperSourceId > 0 ? input.ShipperSourceId : null;
            trx.SystemBankAccountId = input.SystemBankAccountId;
            trx.DestinationBankAccountId = input.DestinationBankAccountId;

            trx.TransactionDate = targetDate;

            trx.Description = input.Description;
            trx.TrackingCode = input.TrackingCode;
            trx.TerminalId = input.TerminalId;
            trx.PosCardNumber = input.PosCardNumber;
            trx.PosResponseCode = input.PosResponseCode;
            trx.PosResponseDescription = input.PosResponseDescription;
            trx.PosSerialId = input.PosSerialId;
            trx.PosTransactionDate = input.PosTransactionDate;

            trx.ChequeNumber = input.ChequeNumber;
            trx.ChequeBankName = input.ChequeBankName;
            trx.ChequeBranchName = input.ChequeBranchName;
            trx.ChequeDueDate = input.ChequeDueDate;
            trx.ChequeIssuerName = input.ChequeIssuerName;
            trx.ChequeIssuerNationalCode = input.ChequeIssuerNationalCode;
            // The URLs are stored as a JSON array, and a null list is stored as an empty array.
            trx.DocumentUrls = JsonSerializer.Serialize(input.DocumentUrls ?? new List<string>());

            var oldInvoiceId = trx.SalesInvoiceId;
            var newInvoiceId = input.SalesInvoiceId;

            trx.SettlementDate = input.SettlementDate;
            trx.ChequeStatus = input.ChequeStatus;
            trx.SourceTransactionId = input.SourceTransactionId;
            trx.SalesInvoiceId = input.SalesInvoiceId;
            // Clearing IsSyncedToLegacy flags the edited row for syncing again.
            trx.IsSyncedToLegacy = false;

            // The transaction is saved before the invoice refresh and the manifest recalculation,
            // and each of those steps saves separately afterwards.
            await _dbContext.SaveChangesAsync(ct);

            if (oldInvoiceId.HasValue) await UpdateInvoiceStatusAsync(oldInvoiceId.Value, ct);
            // The new invoice is refreshed only when it differs from the old one, so an unchanged
            // link is processed once.
            if (newInvoiceId.HasValue && newInvoiceId.Value != oldInvoiceId) await UpdateInvoiceStatusAsync(newInvoiceId.Value, ct);

            if (oldInvoiceId.HasValue || newInvoiceId.HasValue)
            {
                // This save persists whatever the invoice status updates left pending in the
                // context.
                await _dbContext.SaveChangesAsync(ct);
            }

            // The manifest field to update is chosen by the TrackingCode of this transaction. A
            // code that matches none of the cases still recalculates and saves the totals.
            if (trx.CargoManifestId != null)
            {
                var manifest = await _dbContext.CargoManifests
                    .FirstOrDefaultAsync(m => m.Id == trx.CargoManifestId.Value, ct);

                if (manifest != null && trx.TrackingCode != null)
                {
                    if (trx.TrackingCode == "Manifest_DriverPay_Cash")
                    {
                        manifest.DriverPayCashAmount = trx.Amount;
                    }
                    else if (trx.TrackingCode == "Manifest_DriverPay_Transfer")
                    {
                        manifest.DriverPayTransferAmount = trx.Amount;
                        manifest.DriverPayTransferBankAccountId = trx.SystemBankAccountId;
                    }
                    else if (trx.TrackingCode == "Manifest_LaborPay")
                    {
                        manifest.LaborCost = trx.Amount;
                    }
                    else if (trx.TrackingCode == "Manifest_UnloadPay")
                    {
                        manifest.UnloadingCost = trx.Amount;
                    }
                    else if (trx.TrackingCode.StartsWith("Manifest_TipPay_"))
                    {
                        var allTips = await _dbContext.FinancialTransactions
                            .Where(t => t.CargoManifestId == manifest.Id
                                     && t.TrackingCode != null
                                     && t.TrackingCode.StartsWith("Manifest_TipPay_")
                                     && !t.IsDeleted)
                            .ToListAsync(ct);

                        manifest.TippingCost = allTips.Sum(t => t.Amount);
                    }

                    // For example, cash 3,000,000 plus transfer 2,000,000 gives a DriverPayAmount
                    // of 5,000,000. Adding labor 500,000, unloading 300,000 and tips 200,000 gives
                    // a FreightAmount of 6,000,000.
                    manifest.DriverPayAmount = manifest.DriverPayCashAmount + manifest.DriverPayTransferAmount;
                    manifest.FreightAmount = manifest.DriverPayAmount + manifest.LaborCost + manifest.UnloadingCost + manifest.TippingCost;

                    manifest.IsSyncedToLegacy = false;
                    await _dbContext.SaveChangesAsync(ct);
                }
            }

            // The notification is sent after all saves on every successful update, including ones
            // with no linked invoice or manifest, and the cancellation token is not passed to it.
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Finance");
        }
    }
}
