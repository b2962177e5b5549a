/*
 * Builds one filtered, sorted and paged list of financial transactions, together with money totals
 * over every matching row. GetPagedListAsync narrows a single no-tracking query step by step from
 * the filter DTO. It runs four sum queries on that query, then loads all matching ids in sorted
 * order and cuts the requested page from them in memory. Full entities for just those ids are
 * fetched with more related data in a second query. They are put back into sorted order and mapped
 * to list DTOs. The count and totals always cover the whole filtered set, not only the returned
 * page.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class FinancialTransactionService : IFinancialTransactionService
{
            /// <summary>
            /// Each filter field that is null, empty or whitespace adds no condition, so an empty
            /// filter returns every row except the ones the category fallback hides. Page is
            /// treated as 1-based when the page is cut.
            /// </summary>
            public async Task<FinancialTransactionPagedResultDto> GetPagedListAsync(FinancialTransactionFilterDto filter, CancellationToken ct = default)
        {
            // Only the three navigations used by the filters and sort keys are included here. The
            // second query further down includes more for the DTO mapping.
            var query = _dbContext.FinancialTransactions
                .Include(x => x.Person) 
                .Include(x => x.ShipperSource)
                .Include(x => x.SystemBankAccount)
                .AsNoTracking()
                .AsQueryable();

            // Hyphens are stripped on both sides, so a search for "AB12" finds "AB-12" and a
            // search for "A-B" finds "AB".
            if (!string.IsNullOrWhiteSpace(filter.DocumentCode))
                query = query.Where(x => x.DocumentCode.Replace("-", "").Contains(filter.DocumentCode.Replace("-", "")));

            // Both amount bounds are inclusive. Each Where is chained, so all given conditions
            // must hold together.
            if (filter.AmountFrom.HasValue)
                query = query.Where(x => x.Amount >= filter.AmountFrom.Value);

            if (filter.AmountTo.HasValue)
                query = query.Where(x => x.Amount <= filter.AmountTo.Value);

          
            // Categories work as an OR of named buckets. Any name that is not recognised adds no
            // bucket, so a list holding only unknown names matches no rows at all.
            if (filter.TransactionCategories != null && filter.TransactionCategories.Any())
            {
                // Each entry may itself be comma-separated, and entries are trimmed and
                // lowercased. For example, [" Invoice,receipt "] yields "invoice" and "receipt".
                var categories = filter.TransactionCategories
                    .SelectMany(c => c.Split(','))                      
                    .Select(c => c.Trim().ToLower())                    
                    .ToList();

                // Each flag is a plain local bool captured by the Where below. A false flag turns
                // its whole clause off, so only the chosen buckets can match.
                var wantInvoice           = categories.Contains("invoice");
                var wantInvoiceWorker     = categories.Contains("invoice_worker");
                var wantInvoiceDiscount   = categories.Contains("invoice_discount");
                var wantFreightReceipt    = categories.Contains("freight_receipt");
                var wantFreightPayment    = categories.Contains("freight_payment");
                var wantLaborPayment      = categories.Contains("labor_payment");
                var wantLaborReceipt      = categories.Contains("labor_receipt");
                var wantUnloadPayment     = categories.Contains("unload_payment");
                var wantUnloadReceipt     = categories.Contains("unload_receipt");
                var wantTipPayment        = categories.Contains("tip_payment");
                var wantTipReceipt        = categories.Contains("tip_receipt");
                var wantReceipt           = categories.Contains("receipt");
                var wantPayment           = categories.Contains("payment");
                var wantInternalTransfer  = categories.Contains("internal_transfer");
                var wantAdvancePayment    = categories.Contains("advance_payment");
                var wantAdvanceReceipt    = categories.Contains("advance_receipt");
                // Several buckets use TrackingCode prefixes. For example, a manifest receipt with
                // "Manifest_TipRec…" lands in tip_receipt and is excluded from freight_receipt.
                // Plain receipt and payment only take rows linked to no invoice, manifest, advance
                // contract or freight payment request.
                var wantFreightReqPayment = categories.Contains("freight_request_payment");

                // 2. تطبيق الفلترة في الـ SQL بناءً على ما مطلوب بالضبط
                query = query.Where(x => 
                    (wantInvoice && x.SalesInvoiceId != null && (x.TrackingCode == null || (!x.TrackingCode.Contains("Invoice_Worker_") && !x.TrackingCode.Contains("Invoice_Discount_")))) ||
                    (wantInvoiceWorker && x.SalesInvoiceId != null && x.TrackingCode == "Invoice_Worker_Cust") ||
                    (wantInvoiceDiscount && x.SalesInvoiceId != null && x.TrackingCode == "Invoice_Discount_Cust") ||
                    (wantFreightReceipt && x.CargoManifestId != null && x.Direction == TransactionDirection.Receipt && (x.TrackingCode == null || (!x.TrackingCode.StartsWith("Manifest_TipRec") && !x.TrackingCode.StartsWith("Manifest_UnloadRec") && !x.TrackingCode.StartsWith("Manifest_LaborRec")))) ||
                    (wantFreightPayment && x.CargoManifestId != null && x.Direction == TransactionDirection.Payment && (x.TrackingCode == null || (!x.TrackingCode.StartsWith("Manifest_LaborPay") && !x.TrackingCode.StartsWith("Manifest_UnloadPay") && !x.TrackingCode.StartsWith("Manifest_TipPay")))) ||
                    (wantLaborPayment && x.TrackingCode != null && x.TrackingCode.StartsWith("Manifest_LaborPay")) ||
                    (wantLaborReceipt && x.TrackingCode != null && x.TrackingCode.StartsWith("Manifest_LaborRec")) ||
                    (wantUnloadPayment && x.TrackingCode != null && x.TrackingCode.StartsWith("Manifest_UnloadPay")) ||
                    (wantUnloadReceipt && x.TrackingCode != null && x.TrackingCode.StartsWith("Manifest_UnloadRec")) ||
                    (wantTipPayment && x.TrackingCode != null && x.TrackingCode.StartsWith("Manifest_TipPay")) ||
                    (wantTipReceipt && x.TrackingCode != null && x.TrackingCode.StartsWith("Manifest_TipRec")) ||
                    (wantAdvancePayment && x.AdvanceContractId != null && x.Direction == TransactionDirection.Payment) ||
                    (wantAdvanceReceipt && x.AdvanceContractId != null && x.Direction == TransactionDirection.Receipt) ||
                    (wantFreightReqPayment && x.FreightPaymentRequestId != null && x.Direction == TransactionDirection.Payment) ||
                    (wantReceipt && x.SalesInvoiceId == null && x.CargoManifestId == null && x.AdvanceContractId == null && x.FreightPaymentRequestId == null && x.Direction == TransactionDirection.Receipt) ||
                    (wantPayment && x.SalesInvoiceId == null && x.CargoManifestId == null && x.AdvanceContractId == null && x.FreightPaymentRequestId == null && x.Direction == TransactionDirection.Payment) ||
                    (wantInternalTransfer && x.Direction == TransactionDirection.InternalTransfer)
                );
            }
            else
            {
                // Fallback: إخفاء ترحيلات المقاولين إذا لم يتم إرسال فئة محددة
                query = query.Where(x => x.TrackingCode == null || (x.TrackingCode != "Invoice_Worker_Acct" && x.TrackingCode != "Invoice_Discount_Acct"));
            }

            // 👇 فلترة الشخص 
            if (filter.PersonId.HasValue)
            {
                // A negative PersonId picks a legacy-id search instead of a direct key match.
                if (filter.PersonId.Value < 0)
                {
                    // For example, -123 gives 123. That matches rows whose person has LegacyId
                    // 123. It also matches every row that has no person but has a sales invoice
                    // with any temporary customer name.
                    var legacyId = Math.Abs(filter.PersonId.Value);
                    query = query.Where(x => (x.PersonId == null && x.SalesInvoice != null && x.SalesInvoice.TemporaryCustomerName != null) 
                                             || (x.Person != null && x.Person.LegacyId == legacyId));
                }
                else
                {
                    // A zero or positive id is compared straight to the foreign key, so rows with
                    // no person never match here.
                    query = query.Where(x => x.PersonId == filter.PersonId.Value);
                }
            }

            if (filter.ShipperSourceId.HasValue)
                query = query.Where(x => x.ShipperSourceId == filter.ShipperSourceId.Value);

            if (filter.SystemBankAccountId.HasValue)
                query = query.Where(x => x.SystemBankAccountId == filter.SystemBankAccountId.Value);

            // This list is applied in addition to the single SystemBankAccountId above, so both
            // must hold when both are given.
            if (filter.SystemBankAccountIds != null && filter.SystemBankAccountIds.Any())
            {
                // -1 stands for rows with no bank account. Only positive values count as real ids,
                // and 0 or other negatives are ignored.
                var wantUnassigned = filter.SystemBankAccountIds.Contains(-1);
                var validIds = filter.SystemBankAccountIds.Where(id => id > 0).ToList();
                
                // If the list holds only ignored values, for example [0], none of the three
                // branches runs and no bank-account condition is added.
                if (wantUnassigned && validIds.Any())
                {
                    query = query.Where(x => x.SystemBankAccountId == null || validIds.Contains(x.SystemBankAccountId.Value));
                }
                else if (wantUnassigned)
                {
                    query = query.Where(x => x.SystemBankAccountId == null);
                }
                else if (validIds.Any())
                {
                    query = query.Where(x => x.SystemBankAccountId != null && validIds.Contains(x.SystemBankAccountId.Value));
                }
            }

            // 👇 الفلاتر السابقة
            if (filter.TransactionTypeId.HasValue)
                query = query.Where(x => x.TransactionTypeId == filter.TransactionTypeId.Value);

            // This is combined with the single TransactionTypeId filter above when both are given.
            if (filter.TransactionTypeIds != null && filter.TransactionTypeIds.Any())
            {
                // Here 0, not -1, stands for rows with no transaction type. Negative values are
                // dropped.
                var wantUnassigned = filter.TransactionTypeIds.Contains(0);
                var validIds = filter.TransactionTypeIds.Where(id => id > 0).ToList();
                
                // With [0] alone, validIds is empty, so only rows with no type match. Without 0, a
                // list holding only negatives such as [-5] matches no rows.
                if (wantUnassigned)
                {
                    query = query.Where(x => x.TransactionTypeId == null || validIds.Contains(x.TransactionTypeId.Value));
                }
                else
                {
                    query = query.Where(x => x.TransactionTypeId != null && validIds.Contains(x.TransactionTypeId.Value));
                }
            }

            // The ints are cast to the enum without checks, so a value with no defined member
            // simply matches nothing.
            if (filter.Methods != null && filter.Methods.Any())
            {
                var enums = filter.Methods.Select(m => (PaymentMethod)m).ToList();
                query = query.Where(x => enums.Contains(x.Method));
            }

            if (filter.Statuses != null && filter.Statuses.Any())
            {
                var statusEnums = filter.Statuses.Select(s => (PaymentStatus)s).ToList();
                query = query.Where(x => statusEnums.Contains(x.Status));
            }

            // Rows with no cheque status are always excluded once this filter is given.
            if (filter.ChequeStatuses != null && filter.ChequeStatuses.Any())
            {
                var chqEnums = filter.ChequeStatuses.Select(s => (Quanobex.Trading.Core.Enums.ChequeStatus)s).ToList();
                query = query.Where(x => x.ChequeStatus.HasValue && chqEnums.Contains(x.ChequeStatus.Value));
            }

            // Cheque types are numeric codes mapped onto direction and method. 1 is receipt
            // cheque, 2 is payment cheque, 3 is endorsed, and 4 is guarantee. Other codes are
            // ignored, so a list holding none of 1 to 4 matches no rows.
            if (filter.ChequeTypes != null && filter.ChequeTypes.Any())
            {
                var wantReceiptCheque  = filter.ChequeTypes.Contains(1);
                var wantPaymentCheque  = filter.ChequeTypes.Contains(2);
                var wantEndorsedCheque = filter.ChequeTypes.Contains(3);
                var wantGuaranteeCheque = filter.ChequeTypes.Contains(4);

                query = query.Where(x =>
                    (wantReceiptCheque    && x.Direction == TransactionDirection.Receipt && x.Method == PaymentMethod.Cheque) ||
                    (wantPaymentCheque    && x.Direction == TransactionDirection.Payment && x.Method == PaymentMethod.Cheque) ||
                    (wantEndorsedCheque   && x.Method == PaymentMethod.EndorsedCheque) ||
                    (wantGuaranteeCheque  && x.Method == PaymentMethod.GuaranteeCheque)
                );
            }

            // All date-range bounds in this block are inclusive on both ends.
            if (filter.DateFrom.HasValue)
                query = query.Where(x => x.TransactionDate >= filter.DateFrom.Value);

            if (filter.DateTo.HasValue)
                query = query.Where(x => x.TransactionDate <= filter.DateTo.Value);

            if (filter.CreatedAtFrom.HasValue)
                query = query.Where(x => x.CreatedAt >= filter.CreatedAtFrom.Value);

            if (filter.CreatedAtTo.HasValue)
                query = query.Where(x => x.CreatedAt <= filter.CreatedAtTo.Value);

            // Once either settlement bound is given, rows with no settlement date drop out. The
            // same holds for the cheque due date bounds below.
            if (filter.SettlementDateFrom.HasValue)
                query = query.Where(x => x.SettlementDate != null && x.SettlementDate >= filter.SettlementDateFrom.Value);

            if (filter.SettlementDateTo.HasValue)
                query = query.Where(x => x.SettlementDate != null && x.SettlementDate <= filter.SettlementDateTo.Value);

            if (filter.ChequeDueDateFrom.HasValue)
                query = query.Where(x => x.ChequeDueDate != null && x.ChequeDueDate >= filter.ChequeDueDateFrom.Value);

            if (filter.ChequeDueDateTo.HasValue)
                query = query.Where(x => x.ChequeDueDate != null && x.ChequeDueDate <= filter.ChequeDueDateTo.Value);

            // Hyphens are removed on both sides here too, so "12-34" matches a stored "1234".
            if (!string.IsNullOrWhiteSpace(filter.ChequeNumber))
                query = query.Where(x => x.ChequeNumber != null && x.ChequeNumber.Replace("-", "").Contains(filter.ChequeNumber.Replace("-", "")));

            if (!string.IsNullOrWhiteSpace(filter.ChequeIssuerName))
                query = query.Where(x => x.ChequeIssuerName != null && x.ChequeIssuerName.Contains(filter.ChequeIssuerName));

            if (!string.IsNullOrWhiteSpace(filter.ChequeBankName))
                query = query.Where(x => x.ChequeBankName != null && x.ChequeBankName.Contains(filter.ChequeBankName));

            if (!string.IsNullOrWhiteSpace(filter.ChequeBranchName))
                query = query.Where(x => x.ChequeBranchName != null && x.ChequeBranchName.Contains(filter.ChequeBranchName));

            // The free-text term is ORed across person, shipper, description, cheque fields and
            // the temporary names on invoices and manifests.
            if (!string.IsNullOrWhiteSpace(filter.Term))
            {
                // For example, "42" parses, so rows whose person has LegacyId 42 or whose shipper
                // has LegacyPersonId 42 also match. If parsing fails, legacyId is 0, but the
                // isNumber guard turns those two clauses off.
                var isNumber = int.TryParse(filter.Term, out int legacyId);
                query = query.Where(x => 
                    (x.Person != null && x.Person.FullName.Contains(filter.Term)) ||
                    (isNumber && x.Person != null && x.Person.LegacyId == legacyId) ||
                    (x.ShipperSource != null && x.ShipperSource.Title.Contains(filter.Term)) ||
                    (isNumber && x.ShipperSource != null && x.ShipperSource.LegacyPersonId == legacyId) ||
                    (x.Description != null && x.Description.Contains(filter.Term)) ||
                    (x.ChequeNumber != null && x.ChequeNumber.Replace("-", "").Contains(filter.Term.Replace("-", ""))) ||
                    // 👇 البحث باسم الفاتورة المؤقتة للعميل
                    (x.SalesInvoice != null && x.SalesInvoice.TemporaryCustomerName != null && x.SalesInvoice.TemporaryCustomerName.Contains(filter.Term)) ||
                    (x.CargoManifest != null && x.CargoManifest.TemporaryDriverName != null && x.CargoManifest.TemporaryDriverName.Contains(filter.Term)) ||
                    (x.ChequeIssuerName != null && x.ChequeIssuerName.Contains(filter.Term))
                );
            }

            // SortBy is matched case-insensitively against the known keys.
            if (!string.IsNullOrWhiteSpace(filter.SortBy))
            {
                // Ordering is applied before the sums and the id list. Only the id list depends on
                // it, because it fixes the page order.
                switch (filter.SortBy.ToLower())
                {
                    case "documentcode":        query = filter.SortDescending ? query.OrderByDescending(x => x.DocumentCode)               : query.OrderBy(x => x.DocumentCode);               break;
                    // The shipper title takes precedence over the person name, and an empty string
                    // stands in when neither exists.
                    case "personname":          query = filter.SortDescending ? query.OrderByDescending(x => x.ShipperSource != null ? x.ShipperSource.Title : (x.Person != null ? x.Person.FullName : ""))        : query.OrderBy(x => x.ShipperSource != null ? x.ShipperSource.Title : (x.Person != null ? x.Person.FullName : ""));        break;
                    case "amount":              query = filter.SortDescending ? query.OrderByDescending(x => x.Amount)                      : query.OrderBy(x => x.Amount);                     break;
                    case "method":              query = filter.SortDescending ? query.OrderByDescending(x => x.Method)                      : query.OrderBy(x => x.Method);                     break;
                    case "status":              query = filter.SortDescending ? query.OrderByDescending(x => x.Status)                      : query.OrderBy(x => x.Status);                     break;
                    case "transactiondate":     query = filter.SortDescending ? query.OrderByDescending(x => x.TransactionDate)             : query.OrderBy(x => x.TransactionDate);            break;
                    case "createdat":           query = filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt)                   : query.OrderBy(x => x.CreatedAt);                  break;
                    case "bankaccountname":     query = filter.SortDescending ? query.OrderByDescending(x => x.SystemBankAccount != null ? x.SystemBankAccount.Title : "") : query.OrderBy(x => x.SystemBankAccount != null ? x.SystemBankAccount.Title : ""); break;
                    case "settlementdate":      query = filter.SortDescending ? query.OrderByDescending(x => x.SettlementDate)              : query.OrderBy(x => x.SettlementDate);             break;
                    case "chequeduedate":       query = filter.SortDescending ? query.OrderByDescending(x => x.ChequeDueDate)               : query.OrderBy(x => x.ChequeDueDate);              break;
                    case "chequenumber":        query = filter.SortDescending ? query.OrderByDescending(x => x.ChequeNumber)                : query.OrderBy(x => x.ChequeNumber);               break;
                    case "chequeissuername":    query = filter.SortDescending ? query.OrderByDescending(x => x.ChequeIssuerName)            : query.OrderBy(x => x.ChequeIssuerName);           break;
                    case "chequebankname":      query = filter.SortDescending ? query.OrderByDescending(x => x.ChequeBankName)              : query.OrderBy(x => x.ChequeBankName);             break;
                    case "chequebranchname":    query = filter.SortDescending ? query.OrderByDescending(x => x.ChequeBranchName)            : query.OrderBy(x => x.ChequeBranchName);           break;
                    // An unrecognised sort key falls back to transaction date, the same key used
                    // when SortBy is empty.
                    default:                    query = filter.SortDescending ? query.OrderByDescending(x => x.TransactionDate)             : query.OrderBy(x => x.TransactionDate);            break;
                }
            }
            else
            {
                // The default order is by transaction date. SortDescending still decides the
                // direction here.
                query = filter.SortDescending ? query.OrderByDescending(x => x.TransactionDate)             : query.OrderBy(x => x.TransactionDate);
            }

            // 👇 إجمالي المعاملات المعتمدة فقط
            var totalSum = await query
            .Where(x => x.Status == PaymentStatus.Success)
            .SumAsync(x => x.Amount, ct);

            // 👇 الصافي الحقيقي المستلم (استبعاد التحويلات والمسودات والشيكات المظهّرة)
            decimal totalEffectiveAmount = await query
                .Where(x => x.Status == PaymentStatus.Success && x.Direction != TransactionDirection.InternalTransfer && x.Method != PaymentMethod.EndorsedCheque)
                .SumAsync(x => x.Direction == TransactionDirection.Receipt ? x.Amount : -x.Amount, ct);

            // 👇 إجمالي الإيصالات (استبعاد المسودات والشيكات المظهّرة)
            decimal totalReceiptAmount = await query
                .Where(x => x.Status == PaymentStatus.Success && x.Direction == TransactionDirection.Receipt && x.Method != PaymentMethod.EndorsedCheque)
                .SumAsync(x => x.Amount, ct);

            // 👇 إجمالي المدفوعات (استبعاد المسودات والشيكات المظهّرة)
            decimal totalPaymentAmount = await query
                .Where(x => x.Status == PaymentStatus.Success && x.Direction == TransactionDirection.Payment && x.Method != PaymentMethod.EndorsedCheque)
                .SumAsync(x => x.Amount, ct);

            // Every matching id is loaded in sorted order, and paging happens in memory
            // afterwards. Each of the four sums above runs as a separate query over the same
            // filtered set.
            var pagedIds = await query
                .Select(x => x.Id)
                .ToListAsync(ct);

            // The count is the size of the full filtered set, not of the page.
            var totalCount = pagedIds.Count;

            // For example, Page 3 with PageSize 20 skips 40 ids and takes the next 20. Skip treats
            // a negative count as zero, so Page 0 gives the same slice as Page 1.
            var pagedIdsList = pagedIds
                .Skip((filter.Page - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToList();

            // A page past the end, or an empty result, returns early with the count and totals but
            // without loading or setting Data.
            if (!pagedIdsList.Any())
            {
                return new FinancialTransactionPagedResultDto
                {
                    TotalCount = totalCount,
                    Page = filter.Page,
                    PageSize = filter.PageSize,
                    TotalAmount = totalSum,
                    TotalEffectiveAmount = totalEffectiveAmount,
                    TotalReceiptAmount = totalReceiptAmount,
                    TotalPaymentAmount = totalPaymentAmount
                };
            }

            // The Contains over the id list limits this load to the page's rows. The extra
            // includes feed the DTO fields below. The database gives no order here, so order is
            // restored afterwards.
            var results = await _dbContext.FinancialTransactions
                .Include(x => x.Person)
                .Include(x => x.ShipperSource)
                .Include(x => x.SystemBankAccount)
                .Include(x => x.SalesInvoice)
                .Include(x => x.CargoManifest)
                .Include(x => x.FreightPaymentRequest)
                .Include(x => x.AdvanceContract)
                .Include(x => x.TransactionType)
                .Where(x => pagedIdsList.Contains(x.Id))
                .AsNoTracking()
                .ToListAsync(ct);

            // Joining from the ordered id list keeps the outer sequence's order, which restores
            // the sort from the first query. PersonName falls back through the shipper title, the
            // person name, and the invoice and manifest temporary names to an empty string.
            // PersonLegacyId is 0 when there is no person. HasDocuments is false for blank
            // DocumentUrls or for the literal "[]".
            var dtos = pagedIdsList
                .Join(results, id => id, r => r.Id, (id, r) => r)
                .ToList()
                .Select(r => new FinancialTransactionListDto
                {
                    Id = r.Id,
                    DocumentCode = r.DocumentCode,
                    Direction = r.Direction,
                    Method = r.Method,
                    TransactionTypeId = r.TransactionTypeId,
                    TransactionTypeTitle = r.TransactionType?.Title,
                    Amount = r.Amount,
                    FeeAmount = r.FeeAmount,
                    PersonLegacyId = r.Person?.LegacyId ?? 0,
                    PersonName = r.ShipperSource?.Title ?? r.Person?.FullName ?? r.SalesInvoice?.TemporaryCustomerName ?? r.CargoManifest?.TemporaryDriverName ?? string.Empty,
                    SystemBankAccountId = r.SystemBankAccountId,
                    BankAccountName = r.SystemBankAccount?.Title,
                    Status = r.Status,
                    TransactionDate = r.TransactionDate,
                    SettlementDate = r.SettlementDate,
                    ChequeIssuerName = r.ChequeIssuerName,
                    CreatedAt = r.CreatedAt,
                    Description = r.Description,
                    SalesInvoiceId = r.SalesInvoiceId,
                    SalesInvoiceCode = r.SalesInvoice?.InvoiceCode,
                    IsSingleSale = r.SalesInvoice?.IsSingleSale ?? false,
                    CargoManifestId = r.CargoManifestId,
                    CargoManifestCode = r.CargoManifest?.ManifestCode,
                    FreightPaymentRequestId = r.FreightPaymentRequestId,
                    FreightPaymentRequestCode = r.FreightPaymentRequest?.DocumentCode,
                    TrackingCode = r.TrackingCode,
                    ChequeNumber = r.ChequeNumber,
                    ChequeBankName = r.ChequeBankName,
                    ChequeBranchName = r.ChequeBranchName,
                    ChequeDueDate = r.ChequeDueDate,
                    ChequeStatus = r.ChequeStatus,
                    ChequeIssuerNationalCode = r.ChequeIssuerNationalCode,
                    HasDocuments = !string.IsNullOrWhiteSpace(r.DocumentUrls) && r.DocumentUrls != "[]",
                    AdvanceContractId = r.AdvanceContractId,
                    AdvanceContractCode = r.AdvanceContract?.ContractCode
                })
                .ToList();

            // The totals reflect only rows with Success status across the whole filtered set. For
            // example, a 500 receipt, a 200 payment and a 100 internal transfer give TotalAmount
            // 800 and TotalEffectiveAmount 300.
            return new FinancialTransactionPagedResultDto
            {
                Data = dtos,
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize,
                TotalAmount = totalSum,
                TotalEffectiveAmount = totalEffectiveAmount,
                TotalReceiptAmount = totalReceiptAmount,
                TotalPaymentAmount = totalPaymentAmount
            };
        }

}
