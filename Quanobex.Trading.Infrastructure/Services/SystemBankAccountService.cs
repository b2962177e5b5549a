/*
 * Lists, creates, updates and deletes system bank account records in TradingDbContext. The paged
 * list first reads the ordered ids of every match, slices one page, then loads those entities and
 * restores the order by joining on the id list. Writes clear existing default POS flags through
 * UnsetDefaultPosAsync before the single SaveChangesAsync, so the clearing and the new flag are
 * saved together. After each successful save, every client receives "LookupDataChanged" with
 * "SystemBanks". Failures are logged and rethrown; an id that is not found on update or delete
 * only logs a warning.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Quanobex.Trading.Infrastructure.Services;

public class SystemBankAccountService : ISystemBankAccountService
{
    private readonly TradingDbContext _dbContext;
    private readonly ILegacyConnectionFactory _legacyFactory;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILogger<SystemBankAccountService> _logger;

    public SystemBankAccountService(
        TradingDbContext dbContext,
        ILegacyConnectionFactory legacyFactory,
        IAppNotificationService appNotificationService,
        ILogger<SystemBankAccountService> logger)
    {
        _dbContext = dbContext;
        _legacyFactory = legacyFactory;
        _appNotificationService = appNotificationService;
        _logger = logger;
    }

    public async Task<PagedResultDto<SystemBankAccountDto>> GetPagedListAsync(SystemBankAccountFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.SystemBankAccounts.AsNoTracking().AsQueryable();

        // HasPosOnly is nullable. Only true narrows the list; false and null both leave it
        // unfiltered.
        if (filter.HasPosOnly == true)
            query = query.Where(b => b.HasPos);

        if (!string.IsNullOrWhiteSpace(filter.Title)) query = query.Where(b => b.Title != null && b.Title.Contains(filter.Title));
        if (!string.IsNullOrWhiteSpace(filter.AccountNumber)) query = query.Where(b => b.AccountNumber.Contains(filter.AccountNumber));
        if (!string.IsNullOrWhiteSpace(filter.CardNumber)) query = query.Where(b => b.CardNumber.Contains(filter.CardNumber));
        if (!string.IsNullOrWhiteSpace(filter.Iban)) query = query.Where(b => b.Iban.Contains(filter.Iban));
        if (!string.IsNullOrWhiteSpace(filter.BranchName)) query = query.Where(b => b.BranchName != null && b.BranchName.Contains(filter.BranchName));
        if (filter.LegacyId.HasValue) query = query.Where(b => b.LegacyId == filter.LegacyId.Value);
        if (filter.IsDefaultPos.HasValue) query = query.Where(b => b.IsDefaultPos == filter.IsDefaultPos.Value);
        // The ints are cast to IranianBank without a range check, and an account matches if its
        // bank is any of those listed.
        if (filter.BankIds != null && filter.BankIds.Any())
        {
            var bankEnums = filter.BankIds.Select(id => (IranianBank)id).ToList();
            query = query.Where(b => bankEnums.Contains(b.BankId));
        }

        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // The key is lower-cased, so "Title" and "title" behave alike. "bankname" orders by
            // the enum's numeric value, not by its display name. An unknown key falls back to
            // LegacyId in the requested direction.
            query = filter.SortBy.ToLower() switch
            {
                "legacyid" => filter.SortDescending ? query.OrderByDescending(p => p.LegacyId) : query.OrderBy(p => p.LegacyId),
                "title" => filter.SortDescending ? query.OrderByDescending(p => p.Title) : query.OrderBy(p => p.Title),
                "bankname" => filter.SortDescending ? query.OrderByDescending(p => p.BankId) : query.OrderBy(p => p.BankId),
                "accountnumber" => filter.SortDescending ? query.OrderByDescending(p => p.AccountNumber) : query.OrderBy(p => p.AccountNumber),
                "branchname" => filter.SortDescending ? query.OrderByDescending(p => p.BranchName) : query.OrderBy(p => p.BranchName),
                "isdefaultpos" => filter.SortDescending ? query.OrderByDescending(p => p.IsDefaultPos) : query.OrderBy(p => p.IsDefaultPos),
                _ => filter.SortDescending ? query.OrderByDescending(p => p.LegacyId) : query.OrderBy(p => p.LegacyId),
            };
        }
        else
        {
            query = query.OrderBy(p => p.LegacyId);
        }

        // The cast holds because every branch above applies an OrderBy. Id descending breaks ties
        // on the primary key so that rows sharing a sort value keep a stable order between pages.
        // All matching ids are loaded, which is what gives totalCount.
        var allIds = await ((IOrderedQueryable<SystemBankAccount>)query).ThenByDescending(b => b.Id).Select(x => x.Id).ToListAsync(cancellationToken);
        var totalCount = allIds.Count;
        // Page is 1-based: with Page 3 and PageSize 20, the first 40 ids are skipped and ids 41 to
        // 60 are taken.
        var pagedIds = allIds.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        // A page past the end returns the total count with Data left at its default.
        if (!pagedIds.Any())
        {
            return new PagedResultDto<SystemBankAccountDto> { TotalCount = totalCount, Page = filter.Page, PageSize = filter.PageSize };
        }

        // The Contains query does not keep the order of pagedIds, which is why the join below is
        // needed.
        var pagedEntities = await _dbContext.SystemBankAccounts.Where(b => pagedIds.Contains(b.Id)).ToListAsync(cancellationToken);

        // Enumerable.Join keeps the order of its outer sequence, so the results follow pagedIds;
        // ids whose rows were not loaded are dropped.
        var data = pagedIds
            .Join(pagedEntities, id => id, r => r.Id, (id, r) => r)
            .ToList()
            .Select(b => new SystemBankAccountDto
            {
                Id = b.Id,
                BankId = (int)b.BankId,
                BankName = b.BankId.GetDisplayName(),
                Title = b.Title,
                AccountNumber = b.AccountNumber,
                CardNumber = b.CardNumber,
                Iban = b.Iban,
                BranchName = b.BranchName,
                HasPos = b.HasPos,
                IsDefaultPos = b.IsDefaultPos,
                LegacyId = b.LegacyId,
                PosIp = b.PosIp,
                PosPort = b.PosPort,
                PosHubName = b.PosHubName
            }).ToList();

        return new PagedResultDto<SystemBankAccountDto>
        {
            Data = data,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// A default-POS create clears every current default first. That clearing and the insert are
    /// committed by the same SaveChangesAsync. If the notification throws after the save, the new
    /// row stays saved, but the error is still logged and rethrown.
    /// </summary>
    public async Task CreateAsync(SystemBankAccountDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ثبت حساب بانکی سیستمی (صندوق) جدید: بانک {BankId}", input.BankId);
        try
        {
            if (input.IsDefaultPos)
            {
                await UnsetDefaultPosAsync(cancellationToken);
            }

            // BankId is cast from int without validation. Id is filled in by the save, which is
            // why it is logged only afterwards.
            var bankAccount = new SystemBankAccount
            {
                BankId = (IranianBank)input.BankId,
                Title = input.Title,
                AccountNumber = input.AccountNumber,
                CardNumber = input.CardNumber,
                Iban = input.Iban,
                BranchName = input.BranchName,
                HasPos = input.HasPos,
                IsDefaultPos = input.IsDefaultPos,
                LegacyId = input.LegacyId,
                PosIp = input.PosIp,
                PosPort = input.PosPort,
                PosHubName = input.PosHubName
            };

            _dbContext.SystemBankAccounts.Add(bankAccount);
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _appNotificationService.SendToAllAsync("LookupDataChanged", "SystemBanks");
            _logger.LogInformation("حساب صندوق با شناسه {AccountId} ثبت شد.", bankAccount.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در ثبت حساب صندوق جدید");
            throw;
        }
    }

    /// <summary>
    /// Every field, LegacyId included, is overwritten from input, so null values in input clear the
    /// stored values.
    /// </summary>
    public async Task UpdateAsync(int accountId, SystemBankAccountDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ویرایش حساب صندوق با شناسه {AccountId}", accountId);
        var bank = await _dbContext.SystemBankAccounts.FindAsync(accountId);
        if (bank != null)
        {
            try
            {
                // Flags are cleared only when the account changes from non-default to default.
                // Because this record is not yet default, it is not among the accounts loaded for
                // clearing, and it is then set below. An account that is already default skips the
                // clearing.
                if (input.IsDefaultPos && !bank.IsDefaultPos)
                {
                    await UnsetDefaultPosAsync(cancellationToken);
                }

                bank.BankId = (IranianBank)input.BankId;
                bank.Title = input.Title;
                bank.AccountNumber = input.AccountNumber;
                bank.CardNumber = input.CardNumber;
                bank.Iban = input.Iban;
                bank.BranchName = input.BranchName;
                bank.HasPos = input.HasPos;
                bank.IsDefaultPos = input.IsDefaultPos;
                bank.PosIp = input.PosIp;
                bank.PosPort = input.PosPort;
                bank.PosHubName = input.PosHubName;
                bank.LegacyId = input.LegacyId;

                await _dbContext.SaveChangesAsync(cancellationToken);

                await _appNotificationService.SendToAllAsync("LookupDataChanged", "SystemBanks");
                _logger.LogInformation("حساب صندوق {AccountId} بروزرسانی شد.", accountId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در ویرایش حساب صندوق {AccountId}", accountId);
                throw;
            }
        }
        else
        {
            _logger.LogWarning("ویرایش لغو شد: حساب صندوق {AccountId} یافت نشد.", accountId);
        }
    }

    public async Task DeleteAsync(int accountId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست حذف حساب صندوق با شناسه {AccountId}", accountId);
        // This check runs before the lookup. An id referenced as either the source or the
        // destination account of any transaction throws, whether or not the account row still
        // exists.
        var hasTransactions = await _dbContext.FinancialTransactions
            .AnyAsync(t => t.SystemBankAccountId == accountId || t.DestinationBankAccountId == accountId, cancellationToken);

        if (hasTransactions)
        {
            throw new Exception("این حساب دارای گردش مالی در سیستم است و قابل حذف نمی\u200Cباشد.");
        }

        var bank = await _dbContext.SystemBankAccounts.FindAsync(accountId);
        if (bank != null)
        {
            try
            {
                _dbContext.SystemBankAccounts.Remove(bank);
                await _dbContext.SaveChangesAsync(cancellationToken);

                await _appNotificationService.SendToAllAsync("LookupDataChanged", "SystemBanks");
                _logger.LogInformation("حساب صندوق {AccountId} حذف شد.", accountId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در حذف حساب صندوق {AccountId}", accountId);
                throw;
            }
        }
        else
        {
            _logger.LogWarning("حذف لغو شد: حساب صندوق {AccountId} یافت نشد.", accountId);
        }
    }

    /// <summary>
    /// Loads every account flagged as default POS as a tracked entity and clears the flag in memory
    /// only. Nothing is saved here; the caller's SaveChangesAsync persists the change together with
    /// its own edits.
    /// </summary>
    private async Task UnsetDefaultPosAsync(CancellationToken ct)
    {
        var accounts = await _dbContext.SystemBankAccounts.Where(b => b.IsDefaultPos).ToListAsync(ct);
        foreach (var acc in accounts)
        {
            acc.IsDefaultPos = false;
        }
    }
}
