/*
 * Builds one paged list of local records still waiting to be pushed to the legacy system, covering
 * trading documents, master data, warehouse documents and queued deletions. Four settings flags
 * decide whether reception manifests, dispatches, sales invoices and finance records are queried;
 * the other groups are queried on every call. Each group is read without change tracking,
 * projected into PendingSyncRecordDto with a type label, code, creation time and display name, and
 * appended to one list. The newest sync error logged for each record is then attached, and the
 * combined list is sorted by creation time and paged in memory.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Application.DTOs;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    /// <summary>
    /// The filter supplies only the sort direction, the 1-based page and the page size. Every
    /// pending row is loaded before paging, so TotalCount is the size of the full combined list.
    /// </summary>
    public async Task<PagedResultDto<PendingSyncRecordDto>> GetPendingRecordsAsync(BaseFilterDto filter, CancellationToken ct = default)
    {
        // Each flag is read with true as the argument after its key. Only the four groups below
        // are gated this way; products, persons, shipper sources, warehouse documents and
        // delete-queue rows are listed regardless of these settings.
        var receptionSyncEnabled = await _settingService.GetValueAsync<bool>("CargoReception.EnableLegacySync", true, ct);
        var dispatchSyncEnabled = await _settingService.GetValueAsync<bool>("CargoDispatch.EnableLegacySync", true, ct);
        var invoiceSyncEnabled = await _settingService.GetValueAsync<bool>("SalesInvoice.EnableLegacySync", true, ct);
        var financeSyncEnabled = await _settingService.GetValueAsync<bool>("Finance.EnableLegacySync", true, ct);

        var results = new List<PendingSyncRecordDto>();

        if (receptionSyncEnabled)
        {
            // FirstOrDefault over Receptions has no ordering, so the database decides which
            // reception counts as first. Its source title is read only when that reception has a
            // source. HasReceptions lets a manifest without receptions get its own label.
            var manifests = await _dbContext.CargoManifests.AsNoTracking()
                .Where(m => !m.IsSyncedToLegacy)
                .Select(m => new
                {
                    m.Id,
                    m.ManifestCode,
                    m.CreatedAt,
                    FirstReceptionSourceTitle = m.Receptions.FirstOrDefault() != null && m.Receptions.FirstOrDefault()!.Source != null
                        ? m.Receptions.FirstOrDefault()!.Source!.Title
                        : null,
                    FirstReceptionTempName = m.Receptions.FirstOrDefault() != null
                        ? m.Receptions.FirstOrDefault()!.TemporaryShipperName
                        : null,
                    HasReceptions = m.Receptions.Any()
                })
                .ToListAsync(ct);

            // The name falls back from the first reception's source title, to its temporary
            // shipper name, to a fixed placeholder. A manifest with no receptions gets a separate
            // fixed label instead.
            var manifestRecords = manifests.Select(m => new PendingSyncRecordDto
            {
                EntityType = "CargoReception",
                EntityId = m.Id,
                DocumentCode = m.ManifestCode,
                CreatedAt = m.CreatedAt,
                CustomerOrShipperName = !m.HasReceptions
                    ? "تفکیکی"
                    : m.FirstReceptionSourceTitle ?? m.FirstReceptionTempName ?? "نامشخص"
            }).ToList();
            results.AddRange(manifestRecords);
        }

        if (dispatchSyncEnabled)
        {
            // Only finalized dispatches count as pending; unsynced dispatches in any other status
            // are left out.
            var dispatches = await _dbContext.CargoDispatches.AsNoTracking()
                .Where(d => !d.IsSyncedToLegacy && d.Status == CargoDispatchStatus.Finalized)
                .Select(d => new
                {
                    d.Id,
                    d.DispatchCode,
                    d.CreatedAt,
                    CustomerName = d.Customer != null ? d.Customer.Person.FullName : null
                })
                .ToListAsync(ct);

            var dispatchRecords = dispatches.Select(d => new PendingSyncRecordDto
            {
                EntityType = "CargoDispatch",
                EntityId = d.Id,
                DocumentCode = d.DispatchCode,
                CreatedAt = d.CreatedAt,
                CustomerOrShipperName = d.CustomerName ?? "نامشخص"
            }).ToList();
            results.AddRange(dispatchRecords);
        }

        if (invoiceSyncEnabled)
        {
            // Drafts and canceled invoices are excluded, and every other status counts. A linked
            // customer's name wins over the temporary customer name stored on the invoice.
            var invoices = await _dbContext.SalesInvoices.AsNoTracking()
                .Where(i => !i.IsSyncedToLegacy && i.Status != SalesInvoiceStatus.Draft && i.Status != SalesInvoiceStatus.Canceled)
                .Select(i => new
                {
                    i.Id,
                    i.InvoiceCode,
                    i.CreatedAt,
                    CustomerName = i.Customer != null ? i.Customer.Person.FullName : null,
                    i.TemporaryCustomerName
                })
                .ToListAsync(ct);

            var invoiceRecords = invoices.Select(i => new PendingSyncRecordDto
            {
                EntityType = "SalesInvoice",
                EntityId = i.Id,
                DocumentCode = i.InvoiceCode,
                CreatedAt = i.CreatedAt,
                CustomerOrShipperName = i.CustomerName ?? i.TemporaryCustomerName ?? "نامشخص"
            }).ToList();
            results.AddRange(invoiceRecords);
        }

        if (financeSyncEnabled)
        {
            // Freight payment requests count as pending once approved or paid, named after the
            // linked driver when there is one.
            var freightPayments = await _dbContext.FreightPaymentRequests.AsNoTracking()
                .Where(x => !x.IsSyncedToLegacy && (x.Status == FreightPaymentRequestStatus.Approved || x.Status == FreightPaymentRequestStatus.Paid))
                .Select(x => new
                {
                    x.Id,
                    x.DocumentCode,
                    x.CreatedAt,
                    DriverName = x.Driver != null ? x.Driver.Person.FullName : null
                })
                .ToListAsync(ct);

            var freightRecords = freightPayments.Select(x => new PendingSyncRecordDto
            {
                EntityType = "FreightPaymentRequest",
                EntityId = x.Id,
                DocumentCode = x.DocumentCode,
                CreatedAt = x.CreatedAt,
                CustomerOrShipperName = x.DriverName ?? "نامشخص"
            }).ToList();
            results.AddRange(freightRecords);

            // Only transactions linked to neither a sales invoice nor a cargo manifest are listed
            // here, and failed ones are skipped. The person's name is preferred over the shipper
            // source title.
            var transactions = await _dbContext.FinancialTransactions.AsNoTracking()
                .Where(x => !x.IsSyncedToLegacy && x.SalesInvoiceId == null && x.CargoManifestId == null && x.Status != PaymentStatus.Failed)
                .Select(x => new
                {
                    x.Id,
                    x.DocumentCode,
                    x.CreatedAt,
                    PersonName = x.Person != null ? x.Person.FullName : null,
                    SourceName = x.ShipperSource != null ? x.ShipperSource.Title : null
                })
                .ToListAsync(ct);

            var transactionRecords = transactions.Select(x => new PendingSyncRecordDto
            {
                EntityType = "FinancialTransaction",
                EntityId = x.Id,
                DocumentCode = x.DocumentCode,
                CreatedAt = x.CreatedAt,
                CustomerOrShipperName = x.PersonName ?? x.SourceName ?? "نامشخص"
            }).ToList();
            results.AddRange(transactionRecords);
        }

        // Master data is projected straight into the DTO inside the query, with the legacy id, as
        // text, used as the document code.
        var products = await _dbContext.Products.AsNoTracking()
            .Where(p => !p.IsSyncedToLegacy)
            .Select(p => new PendingSyncRecordDto
            {
                EntityType = "Product",
                EntityId = p.Id,
                DocumentCode = p.LegacyId.ToString(),
                CreatedAt = p.CreatedAt,
                CustomerOrShipperName = p.Name
            })
            .ToListAsync(ct);

        var persons = await _dbContext.Persons.AsNoTracking()
            .Where(p => !p.IsSyncedToLegacy)
            .Select(p => new PendingSyncRecordDto
            {
                EntityType = "Person",
                EntityId = p.Id,
                DocumentCode = p.LegacyId.ToString(),
                CreatedAt = p.CreatedAt,
                CustomerOrShipperName = p.FullName
            })
            .ToListAsync(ct);

        // A shipper source without a legacy person id shows "0" as its code, because the null
        // becomes zero before formatting.
        var shipperSources = await _dbContext.ShipperSources.AsNoTracking()
            .Where(s => !s.IsSyncedToLegacy)
            .Select(s => new PendingSyncRecordDto
            {
                EntityType = "ShipperSource",
                EntityId = s.Id,
                DocumentCode = (s.LegacyPersonId ?? 0).ToString(),
                CreatedAt = s.CreatedAt,
                CustomerOrShipperName = s.Title
            })
            .ToListAsync(ct);

        // An inbound qualifies only when its source has a legacy person id above zero and every
        // item's warehouse item has a legacy id above zero. All is true for an inbound with no
        // items, so an empty inbound passes when its source qualifies.
        var inbounds = await _dbContext.WarehouseInbounds.AsNoTracking()
            .Where(m => !m.IsSyncedToLegacy
                && m.Source != null
                && m.Source.LegacyPersonId != null
                && m.Source.LegacyPersonId > 0
                && m.Items.All(i => i.WarehouseItem.LegacyId > 0))
            .Select(m => new
            {
                m.Id,
                m.InboundCode,
                m.CreatedAt,
                SourceName = m.Source != null ? m.Source.Title : null
            })
            .ToListAsync(ct);

        var inboundRecords = inbounds.Select(m => new PendingSyncRecordDto
        {
            EntityType = "WarehouseInbound",
            EntityId = m.Id,
            DocumentCode = m.InboundCode,
            CreatedAt = m.CreatedAt,
            CustomerOrShipperName = m.SourceName ?? "نامشخص"
        }).ToList();

        // Issues use the same eligibility rules as inbounds: a qualifying source and every item
        // mapped to a positive legacy id.
        var issues = await _dbContext.WarehouseIssues.AsNoTracking()
            .Where(m => !m.IsSyncedToLegacy
                && m.Source != null
                && m.Source.LegacyPersonId != null
                && m.Source.LegacyPersonId > 0
                && m.Items.All(i => i.WarehouseItem.LegacyId > 0))
            .Select(m => new
            {
                m.Id,
                m.IssueCode,
                m.CreatedAt,
                SourceName = m.Source != null ? m.Source.Title : null
            })
            .ToListAsync(ct);

        var issueRecords = issues.Select(m => new PendingSyncRecordDto
        {
            EntityType = "WarehouseIssue",
            EntityId = m.Id,
            DocumentCode = m.IssueCode,
            CreatedAt = m.CreatedAt,
            CustomerOrShipperName = m.SourceName ?? "نامشخص"
        }).ToList();

        // Every queue row is listed, with no synced filter. EntityType gets a fixed prefix before
        // the queued type, EntityId is the queue row's own id, and the code is the legacy id to be
        // removed.
        var pendingDeletes = await _dbContext.SyncDeleteQueues.AsNoTracking()
            .Select(q => new PendingSyncRecordDto
            {
                EntityType = "حذف رکورد " + q.EntityType,
                EntityId = q.Id,
                DocumentCode = q.LegacyId.ToString(),
                CreatedAt = q.CreatedAt,
                CustomerOrShipperName = "نیازمند پاکسازی"
            })
            .ToListAsync(ct);

        // Append order matters only for records with equal CreatedAt, because the OrderBy and
        // OrderByDescending below are stable sorts.
        results.AddRange(inboundRecords);
        results.AddRange(issueRecords);
        results.AddRange(products);
        results.AddRange(persons);
        results.AddRange(shipperSources);
        results.AddRange(pendingDeletes);

        // The whole error log table is loaded once and searched in memory for each record.
        var errorLogs = await _dbContext.SyncErrorLogs.AsNoTracking().ToListAsync(ct);

        foreach (var item in results)
        {
            // A log matches only when both EntityId and EntityType equal the record's, and the
            // newest by CreatedAt wins. For delete-queue rows the type carries the prefix and the
            // id is the queue row's, so only logs written with those values attach.
            var lastError = errorLogs
                .OrderByDescending(x => x.CreatedAt)
                .FirstOrDefault(e => e.EntityId == item.EntityId && e.EntityType == item.EntityType);

            if (lastError != null)
            {
                // Assigning through the loop variable changes the objects held in results, so the
                // sorted page below carries the error details.
                item.ErrorMessage = lastError.ErrorMessage;
                item.LastErrorTime = lastError.CreatedAt;
            }
        }

        var ordered = filter.SortDescending
            ? results.OrderByDescending(x => x.CreatedAt).ToList()
            : results.OrderBy(x => x.CreatedAt).ToList();

        var totalCount = ordered.Count;
        // Page is 1-based: with Page 3 and PageSize 20, Skip(40) then Take(20) returns records 41
        // to 60. A page past the end gives empty Data while TotalCount still counts every record.
        var pageData = ordered
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        return new PagedResultDto<PendingSyncRecordDto>
        {
            Data = pageData,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }
}
