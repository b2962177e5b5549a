/*
 * Recomputes a sales invoice's totals, payment breakdown, outstanding balance and status from its
 * items and payments, and merges amounts into a report detail list. UpdateInvoiceStatusAsync only
 * changes the tracked invoice and never saves it, so the changes persist only when the context is
 * saved.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class FinancialTransactionService : IFinancialTransactionService
    {
        // ==========================================
        // متد کمکی برای به‌روزرسانی خودکار وضعیت فاکتور
        // ==========================================
        private async Task UpdateInvoiceStatusAsync(int invoiceId, CancellationToken ct)
        {
            var invoice = await _dbContext.SalesInvoices
                .Include(x => x.Payments)
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == invoiceId, ct);

            // An unknown invoice id is ignored silently.
            if (invoice == null) return;

            // Example: live items totalling 1000, Discount 50 and WorkerFee 20 give FinalAmount
            // 970.
            invoice.TotalAmount = invoice.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
            invoice.FinalAmount = invoice.TotalAmount - invoice.Discount + invoice.WorkerFee;

            // Payments whose tracking code starts with the worker or discount prefixes are left
            // out, so they count toward no payment total.
            var activeReceipts = invoice.Payments.Where(p =>
                !p.IsDeleted &&
                p.Status == PaymentStatus.Success &&
                (string.IsNullOrEmpty(p.TrackingCode) || (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_")))
            ).ToList();

            invoice.CashAmount = activeReceipts.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
            // Transfers are counted together with POS payments.
            invoice.PosAmount = activeReceipts.Where(p => p.Method == PaymentMethod.Pos || p.Method == PaymentMethod.Transfer).Sum(p => p.Amount);

            var totalPaid = activeReceipts.Sum(p => p.Amount);
            // A negative CreditAmount means more was received than FinalAmount.
            invoice.CreditAmount = invoice.FinalAmount - totalPaid;

            // Canceled and Saved invoices keep their status. An invoice moved to Saved here
            // because it has no live items stays Saved on later calls.
            if (invoice.Status != SalesInvoiceStatus.Canceled && invoice.Status != SalesInvoiceStatus.Saved)
            {
                if (!invoice.Items.Any(i => !i.IsDeleted)) invoice.Status = SalesInvoiceStatus.Saved;
                else
                {
                    bool hasZeroQty = invoice.Items.Any(i => !i.IsDeleted && i.Quantity <= 0);
                    bool hasZeroWeight = invoice.Items.Any(i => !i.IsDeleted && i.Weight <= 0);
                    bool hasZeroPrice = invoice.Items.Any(i => !i.IsDeleted && i.Price <= 0);

                    // Checks run in a fixed order with a tolerance of 1. For FinalAmount 970: paid
                    // 972 gives credit -2 (Overpaid), paid 969.5 gives 0.5 (Settled), paid 0 gives
                    // 970 (Credit), and paid 500 gives 470 (PartiallyPaid).
                    if (hasZeroQty) invoice.Status = SalesInvoiceStatus.NeedsReview;
                    else if (hasZeroWeight) invoice.Status = SalesInvoiceStatus.NoWeight;
                    else if (hasZeroPrice) invoice.Status = SalesInvoiceStatus.NoPrice;
                    else if (invoice.CreditAmount < -1) invoice.Status = SalesInvoiceStatus.Overpaid;
                    else if (invoice.CreditAmount <= 1) invoice.Status = SalesInvoiceStatus.Settled;
                    else if (Math.Abs(invoice.CreditAmount - invoice.FinalAmount) < 1) invoice.Status = SalesInvoiceStatus.Credit;
                    else invoice.Status = SalesInvoiceStatus.PartiallyPaid;
                }
            }

            // This flag is reset on every call, even when the status did not change.
            invoice.IsSyncedToLegacy = false;
        }
        // ==========================================
        // متد کمکی برای جمع‌زدن دسته‌بندی‌های گزارش
        // ==========================================

        internal static void AddToReportDetails(List<Quanobex.Trading.Application.DTOs.Finance.DailyFinancialReportDetailDto> list, int? id, string title, decimal amount)
        {
            // An entry matches only when both id and title are equal. A null id matches only
            // another null id.
            var existing = list.FirstOrDefault(x => x.Id == id && x.Title == title);
            if (existing != null)
            {
                // Repeated calls with the same key add up into a single entry.
                existing.Amount += amount;
            }
            else
            {
                list.Add(new DailyFinancialReportDetailDto
                {
                    Id = id,
                    Title = title,
                    Amount = amount
                });
            }
        }
    }
}
