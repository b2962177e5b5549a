/*
 * Works on persons through TradingDbContext. It has one edit method and two read paths that share
 * GetUnsyncedItemsAsync. That helper gathers unsynced sales invoices and financial transactions
 * for one legacy person id as statement lines. The balance method sums them, and the statement
 * method orders them by date and adds the queued legacy deletions.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Persons;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// Person-level edits, and what a person's legacy balance still lacks: the local documents not
/// yet synced (sales invoices as debit, receipts as credit, payments as debit) and the legacy rows
/// waiting in the delete queue.
/// </summary>
public class PersonService : IPersonService
{
    private readonly TradingDbContext _dbContext;

    public PersonService(TradingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task UpdateNationalCodeAsync(int personId, UpdatePersonNationalCodeDto input, CancellationToken ct = default)
    {
        // A missing person raises an exception before anything changes.
        var person = await _dbContext.Persons.FirstOrDefaultAsync(p => p.Id == personId, ct)
            ?? throw new Exception("شخص یافت نشد.");

        // Surrounding spaces are removed, and a null code stays null.
        person.NationalCode = input.NationalCode?.Trim();
        // Clears the synced flag, so the person is no longer marked as matching the legacy record.
        person.IsSyncedToLegacy = false;
        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task<decimal> GetUnsyncedBalanceDifferenceAsync(int legacyPersonId, CancellationToken ct = default)
    {
        var items = await GetUnsyncedItemsAsync(legacyPersonId, ct);
        // Each line adds Debit minus Credit. For example, an invoice of 1000000 and a receipt of
        // 400000 give 600000. With no lines the result is 0.
        return items.Sum(x => x.Debit - x.Credit);
    }

    public async Task<UnsyncedStatementResultDto> GetUnsyncedStatementAsync(int legacyPersonId, CancellationToken ct = default)
    {
        // The queue is not filtered by person. Every queued ParDar and Mizan id is returned,
        // whatever legacyPersonId is.
        var deleted = await _dbContext.SyncDeleteQueues
            .AsNoTracking()
            .Where(q => q.EntityType == "ParDar" || q.EntityType == "Mizan")
            .Select(q => new { q.EntityType, q.LegacyId })
            .ToListAsync(ct);

        return new UnsyncedStatementResultDto
        {
            Items = (await GetUnsyncedItemsAsync(legacyPersonId, ct)).OrderBy(x => x.Date).ToList(),
            DeletedPardarIds = deleted.Where(d => d.EntityType == "ParDar").Select(d => d.LegacyId).ToList(),
            DeletedMizanIds = deleted.Where(d => d.EntityType == "Mizan").Select(d => d.LegacyId).ToList()
        };
    }

    private async Task<List<AccountStatementItemDto>> GetUnsyncedItemsAsync(int legacyPersonId, CancellationToken ct)
    {
        // Only issued invoices count: drafts, canceled invoices and invoices with no customer are
        // left out. The customer's Person is matched on LegacyId, not on the local id.
        var invoices = await _dbContext.SalesInvoices
            .AsNoTracking()
            .Where(i => !i.IsSyncedToLegacy
                        && i.Status != SalesInvoiceStatus.Draft
                        && i.Status != SalesInvoiceStatus.Canceled
                        && i.Customer != null && i.Customer.Person.LegacyId == legacyPersonId)
            .Select(i => new AccountStatementItemDto
            {
                Date = i.CreatedAt,
                DocumentType = "SalesInvoice",
                DocumentId = i.Id,
                DocumentCode = i.InvoiceCode,
                Description = i.Note ?? "",
                Debit = i.FinalAmount,
                LegacyPardarId = i.LegacyPardarId
            })
            .ToListAsync(ct);

        // Internal transfers and transactions with no person are left out.
        var transactions = await _dbContext.FinancialTransactions
            .AsNoTracking()
            .Where(t => !t.IsSyncedToLegacy
                        && t.Direction != TransactionDirection.InternalTransfer
                        && t.Person != null && t.Person.LegacyId == legacyPersonId)
            .Select(t => new AccountStatementItemDto
            {
                Date = t.TransactionDate,
                DocumentType = "FinancialTransaction",
                DocumentId = t.Id,
                DocumentCode = t.DocumentCode,
                Description = t.Description ?? "",
                Debit = t.Direction == TransactionDirection.Payment ? t.Amount : 0,
                Credit = t.Direction == TransactionDirection.Receipt ? t.Amount : 0,
                LegacyPardarId = t.LegacyPardarId
            })
            .ToListAsync(ct);

        // Invoices come first, then transactions. Callers that need date order sort the result
        // themselves.
        return invoices.Concat(transactions).ToList();
    }
}
