using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.Logistics;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Helpers;
using Quanobex.Trading.Infrastructure.Data;
using System.Linq.Expressions;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    public async Task<PagedResultDto<SalesInvoiceListDto>> GetAvailableInvoicesPagedAsync(SalesInvoiceFilterDto filter, CancellationToken cancellationToken = default)
    {
        var codes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new(), cancellationToken);
        var systemIds = new List<int> { codes.DeductionsAccount.Id, codes.CompletedPerson.Id };

        IQueryable<SalesInvoice> query = _dbContext.SalesInvoices
            .Include(i => i.Customer)
                .ThenInclude(c => c.Person)
            .Include(i => i.Items)
                .ThenInclude(item => item.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Manifest)
            .Where(i => i.OperationType == InvoiceOperationType.Sale);

        if (!filter.ShowSystemInvoices)
        {
            // Invoices with no customer or no person are kept. The null-forgiving LegacyId.Value
            // is translated to SQL rather than run in C#, so a null LegacyId does not throw here.
            query = query.Where(i => i.Customer == null || i.Customer.Person == null || !systemIds.Contains(i.Customer.Person!.LegacyId!.Value));
        }

        if (!filter.IncludeClosed)
        {
            query = query.Where(i => i.Status == InvoiceStatus.Draft);
        }

        if (filter.OnlySettledInLegacy)
        {
            // An invoice counts as settled when any item's cargo item, or the manifest of that
            // item's reception, is marked settled in the legacy system. The not-settled branch
            // below is the exact negation. If both flags are set, only the settled filter applies.
            query = query.Where(i => i.Items.Any(item => (item.CargoItem != null && item.CargoItem.IsSettledInLegacy) ||
                                                         (item.CargoItem != null && item.CargoItem.CargoReception != null && item.CargoItem.CargoReception.Manifest != null && item.CargoItem.CargoReception.Manifest.IsSettledInLegacy)));
        }
        else if (filter.OnlyNotSettledInLegacy)
        {
            query = query.Where(i => !i.Items.Any(item => (item.CargoItem != null && item.CargoItem.IsSettledInLegacy) ||
                                                          (item.CargoItem != null && item.CargoItem.CargoReception != null && item.CargoItem.CargoReception.Manifest != null && item.CargoItem.CargoReception.Manifest.IsSettledInLegacy)));
        }

        if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
        {
            // The trimmed term is wrapped in wildcards for a contains match. Any % or _ typed by
            // the user is not escaped and still acts as a wildcard.
            var term = $"%{filter.SearchTerm.Trim()}%";
            query = query.Where(x => EF.Functions.Like(x.InvoiceCode, term) ||
                                     EF.Functions.Like(x.Customer!.Person.FirstName, term) ||
                                     EF.Functions.Like(x.Customer!.Person.LastName, term) ||
                                     EF.Functions.Like(x.TemporaryCustomerName!, term));
        }

        // A location id of zero or below means no location filter.
        if (filter.LocationId.HasValue && filter.LocationId.Value > 0)
        {
            query = query.Where(x => x.LocationId == filter.LocationId.Value);
        }

        // The count is taken after every filter but before paging, so TotalCount is the full
        // number of matching invoices, not the size of this page.
        var totalCount = await query.CountAsync(cancellationToken);

        // Zero or negative paging input falls back to page 1 with 20 rows, so Skip never gets a
        // negative offset. Example: page 3 of size 20 skips 40 rows.
        var pageNumber = filter.PageNumber > 0 ? filter.PageNumber : 1;
        var pageSize = filter.PageSize > 0 ? filter.PageSize : 20;

        // CreatedAt is the only sort key, so rows with equal timestamps may come back in any order
        // and can shift between pages.
        var invoices = await query
            .OrderByDescending(x => x.CreatedAt)
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        var customerIds = invoices.Where(i => i.CustomerId.HasValue).Select(i => i.CustomerId!.Value).Distinct().ToList();
        var balances = new Dictionary<int, decimal>();

        if (customerIds.Any())
        {
            // All transactions for the page's customers are loaded in one query and grouped in
            // memory, so each page costs one round trip instead of one per customer.
            var txs = await _dbContext.FinancialTransactions
                .Where(t => t.GeneralAccountId != null && customerIds.Contains(t.GeneralAccountId.Value))
                .ToListAsync(cancellationToken);

            foreach (var cid in customerIds)
            {
                var accTxs = txs.Where(t => t.GeneralAccountId == cid).ToList();
                // Balance sums official transactions dated up to one day ahead, debits adding and
                // credits subtracting; later-dated official ones are summed with the signs
                // reversed, then both parts are added. Unofficial transactions never count.
                // Example: a debit of 500 today and a credit of 200 tomorrow give 500 - 200 = 300.
                var forward = accTxs.Where(t => t.IsOfficial && t.TransactionDate <= DateTime.Now.AddDays(1)).Sum(t => t.IsCredit ? -t.Amount : t.Amount);
                var backward = accTxs.Where(t => t.IsOfficial && t.TransactionDate > DateTime.Now.AddDays(1)).Sum(t => t.IsCredit ? t.Amount : -t.Amount);
                balances[cid] = forward + backward;
            }
        }

        var dtos = invoices.Select(i => new SalesInvoiceListDto
        {
            Id = i.Id,
            LocationId = i.LocationId,
            InvoiceCode = i.InvoiceCode,
            CustomerName = i.Customer?.Person?.FullName,
            TemporaryCustomerName = i.TemporaryCustomerName,
            TemporaryCustomerPhone = i.TemporaryCustomerPhone,
            TotalAmount = i.TotalAmount,
            FinalAmount = i.FinalAmount,
            CreditAmount = i.CreditAmount,
            Status = i.Status,
            CreatedAt = i.CreatedAt,
            FinalizedAt = i.FinalizedAt,
            Items = i.Items.Select(item => new SalesInvoiceItemDisplayDto
            {
                Id = item.Id,
                ProductId = item.ProductId,
                ProductName = item.Product?.Name,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                TotalPrice = item.TotalPrice,
                Status = item.Status
            }).ToList(),
            Balance = i.CustomerId.HasValue && balances.ContainsKey(i.CustomerId.Value) ? balances[i.CustomerId.Value] : 0
        }).ToList();

        return new PagedResultDto<SalesInvoiceListDto>
        {
            Items = dtos,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }

    public async Task<SalesInvoiceDetailDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var codes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new(), cancellationToken);
        var completedPersonId = codes.CompletedPerson.Id;

        // A split query stops the several Items branches from multiplying rows. No tracking is
        // used because the result is only mapped to a DTO.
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

        if (invoice is null)
        {
            _logger.LogWarning("دریافت جزئیات فاکتور لغو شد: فاکتور با شناسه {InvoiceId} یافت نشد.", id);
            // A missing invoice throws instead of returning null, even though the return type
            // allows null.
            throw new Exception("فاکتور یافت نشد.");
        }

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
            Items = invoice.Items.Select(i => new CreateUpdateSalesInvoiceItemDto
            {
                Id = i.Id,
                ProductId = i.ProductId,
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                TotalPrice = i.TotalPrice,
                OriginalInvoiceItemId = i.OriginalInvoiceItemId,
                Status = i.Status,
                CargoItemId = i.CargoItemId,
                // بازگشت مبالغ سپرده و تعهدی
                CashDepositAmount = i.CargoItem?.CargoReception?.CashDepositAmount ?? 0,
                CondonementAmount = i.CargoItem?.CargoReception?.CondonementAmount ?? 0,
                InitialWeight = i.CargoItem?.Weight ?? 0,
                StevedoringFee = i.CargoItem?.Batches?.Sum(b => b.TotalBatchCost ?? 0),
                MovingFee = i.CargoItem?.Services?.Sum(s => s.TotalServiceCost ?? 0)
            }).ToList(),
            Payments = invoice.Payments.Where(p =>
                p.Status != PaymentStatus.Cancelled &&
                (string.IsNullOrEmpty(p.TrackingCode) || (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_")))).Select(p => new SalesInvoicePaymentDto
            {
                Id = p.Id,
                Amount = p.Amount,
                Type = p.Method,
                BankAccountId = p.SystemBankAccountId,
                Status = p.Status,
                TrackingCode = p.TrackingCode,
                TerminalId = p.TerminalId,
                PosCardNumber = p.PosCardNumber,
                PosResponseCode = p.PosResponseCode,
                PosResponseDescription = p.PosResponseDescription,
                PosSerialId = p.PosSerialId,
                PosTransactionDate = p.PosTransactionDate,
                TransactionDate = p.TransactionDate,
                ChequeNumber = p.ChequeNumber,
                ChequeBankName = p.ChequeBankName,
                ChequeDueDate = p.ChequeDueDate,
                SettlementDate = p.SettlementDate,
                ChequeStatus = p.ChequeStatus,
                ChequeIssuerName = p.ChequeIssuerName
            }).ToList()
        };
    }
}
