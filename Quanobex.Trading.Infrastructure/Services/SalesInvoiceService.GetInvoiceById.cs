/*
 * Loads one sales invoice by id with its customer, items and payments, read-only, and maps it into
 * a detail DTO. The legacy system codes read from global settings first supply the ids that flag
 * system and deductions invoices. Items and payments go through MapItemToDto and MapPaymentToDto.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Utils;
using Quanobex.Trading.Infrastructure.Data;
using System.Linq.Expressions;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    public async Task<SalesInvoiceDetailDto> GetInvoiceByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var codes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new(), cancellationToken);
        var completedPersonId = codes.CompletedPerson.Id;

        // Items is included three times because each ThenInclude chain must restart from Items to
        // reach a different branch. AsSplitQuery issues separate queries so the Items and Payments
        // collections do not multiply each other's rows, and AsNoTracking fits because nothing
        // here is saved.
        var invoice = await _dbContext.SalesInvoices
            .Include(x => x.Customer).ThenInclude(c => c.Person)
            .Include(x => x.Items).ThenInclude(i => i.Product)
            .Include(x => x.Items).ThenInclude(i => i.OriginalInvoice)
            .Include(x => x.Items).ThenInclude(i => i.CargoItem).ThenInclude(c => c.CargoReception).ThenInclude(r => r.Manifest)
            .Include(x => x.Items).ThenInclude(i => i.CargoItem).ThenInclude(c => c.CargoReception).ThenInclude(r => r.Source)
            .Include(x => x.Payments)
            .AsSplitQuery()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        // A missing invoice is logged with its id and raised as an exception, so callers never
        // receive null.
        if (invoice is null)
        {
            _logger.LogWarning("دریافت جزئیات فاکتور لغو شد: فاکتور با شناسه {InvoiceId} یافت نشد.", id);
            throw new Exception("فاکتور یافت نشد.");
        }

        // HasSettledItems is true when any item's cargo item, or the manifest of that cargo item's
        // reception, is marked settled in legacy. A missing link along the way counts as not
        // settled. Payments drop Failed ones and those whose tracking code starts with the worker
        // or discount prefix. A payment with a null or empty code is kept.
        return new SalesInvoiceDetailDto
        {
            Id = invoice.Id,
            LocationId = invoice.LocationId,
            InvoiceCode = invoice.InvoiceCode,
            CustomerId = invoice.CustomerId,
            CustomerPersonId = invoice.Customer?.PersonId,
            CustomerName = invoice.Customer?.Person?.FullName,
            IsSystemInvoice = invoice.Customer?.Person?.LegacyId == completedPersonId,
            IsDeductionsInvoice = invoice.Customer?.Person?.LegacyId == codes.DeductionsAccount.Id,
            TemporaryCustomerName = invoice.TemporaryCustomerName,
            Status = invoice.Status,
            DefaultScaleId = invoice.DefaultScaleId,
            Note = invoice.Note,
            Discount = invoice.Discount,
            WorkerFee = invoice.WorkerFee,
            TotalAmount = invoice.TotalAmount,
            FinalAmount = invoice.FinalAmount,
            CashAmount = invoice.CashAmount,
            PosAmount = invoice.PosAmount,
            CreditAmount = invoice.CreditAmount,
            CreatedAt = invoice.CreatedAt,
            LastModifiedAt = invoice.LastModifiedAt,
            FinalizedAt = invoice.FinalizedAt,
            IsSingleSale = invoice.IsSingleSale,
            HasSettledItems = invoice.Items.Any(i => (i.CargoItem?.IsSettledInLegacy ?? false) || (i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy ?? false)),
            Items = invoice.Items.Select(MapItemToDto).ToList(),
            Payments = invoice.Payments.Where(p =>
                p.Status != PaymentStatus.Failed &&
                (string.IsNullOrEmpty(p.TrackingCode) || (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_")))).Select(MapPaymentToDto).ToList()
        };
    }
}
