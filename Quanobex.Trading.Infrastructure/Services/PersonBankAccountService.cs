/*
 * Manages a person's bank accounts through the shared TradingDbContext. It offers a paged,
 * searchable and sortable list read without change tracking, plus create, update and delete
 * operations that log each request and rethrow any failure after logging it. Keeping a single
 * default account relies on UnsetDefaultBanksAsync clearing flags on tracked entities before the
 * same SaveChangesAsync call that writes the new or edited account, so both changes are saved
 * together. Update and delete on an unknown id only log a warning and return normally.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public class PersonBankAccountService : IPersonBankAccountService
{
    private readonly TradingDbContext _dbContext;
    private readonly ILogger<PersonBankAccountService> _logger;

    public PersonBankAccountService(
        TradingDbContext dbContext,
        ILogger<PersonBankAccountService> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Paging works in two steps. First it loads every matching Id in sort order, counts them in
    /// memory and slices out the requested page. Then it fetches only those rows and restores the
    /// sort order by joining the page's ids against them, because a Contains-based query returns
    /// rows in no guaranteed order. For example, Page 3 with PageSize 10 skips 20 ids and keeps the
    /// ids at positions 21 to 30.
    /// </summary>
    public async Task<PagedResultDto<PersonBankAccountDto>> GetPagedListAsync(PersonBankAccountFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.PersonBankAccounts
            .AsNoTracking()
            .Where(b => b.PersonId == filter.PersonId);

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            // Bank names are display names computed in code, not stored columns, so the term is
            // matched against each IranianBank display name in memory. The matching enum values
            // then go into the database query as a list. string.Contains is an ordinal,
            // case-sensitive match here.
            var matchingBankIds = Enum.GetValues<IranianBank>()
                .Where(e => e.GetDisplayName().Contains(filter.Term))
                .Cast<IranianBank>()
                .ToList();

            // An account matches if its bank's name matched, or if the term appears in its account
            // number, its card number, or a non-null branch name.
            query = query.Where(b =>
                matchingBankIds.Contains(b.BankId) ||
                b.AccountNumber!.Contains(filter.Term) ||
                b.CardNumber!.Contains(filter.Term) ||
                (b.BranchName != null && b.BranchName.Contains(filter.Term)));
        }

        // SortBy is lowercased, so "BankName" and "bankname" behave the same; null or any other
        // value sorts by Id. "bankname" orders by the enum's numeric value, not by the displayed
        // name.
        query = filter.SortBy?.ToLower() switch
        {
            "bankname" => filter.SortDescending ? query.OrderByDescending(b => b.BankId) : query.OrderBy(b => b.BankId),
            "accountnumber" => filter.SortDescending ? query.OrderByDescending(b => b.AccountNumber) : query.OrderBy(b => b.AccountNumber),
            _ => filter.SortDescending ? query.OrderByDescending(b => b.Id) : query.OrderBy(b => b.Id),
        };

        // The whole filtered id list is materialized, so the total count and the page both come
        // from this single query.
        var filteredIds = await query.Select(x => x.Id).ToListAsync(cancellationToken);
        var totalCount = filteredIds.Count;

        // LINQ to Objects treats a negative Skip count as zero, so a Page of 0 or below returns
        // the first PageSize ids.
        var pagedIds = filteredIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // When nothing matches, or the page lies past the end, the method returns the count and
        // paging values with Data left at the DTO's default, and skips the second query.
        if (!pagedIds.Any())
        {
            return new PagedResultDto<PersonBankAccountDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // Unlike the id query, this read is tracked.
        var rowsFromDb = await _dbContext.PersonBankAccounts
            .Where(b => pagedIds.Contains(b.Id))
            .ToListAsync(cancellationToken);

        // pagedIds is the outer sequence of the Join, so results keep the sorted page order. Any
        // id whose row disappeared between the two queries drops out of the page.
        var dtos = pagedIds
            .Join(rowsFromDb, id => id, r => r.Id, (id, r) => r)
            .ToList()
            .Select(b => new PersonBankAccountDto
            {
                Id = b.Id,
                BankId = (int)b.BankId,
                BankName = b.BankId.GetDisplayName(),
                AccountNumber = b.AccountNumber,
                CardNumber = b.CardNumber,
                Iban = b.Iban,
                BranchName = b.BranchName,
                IsDefault = b.IsDefault
            })
            .ToList();

        return new PagedResultDto<PersonBankAccountDto>
        {
            Data = dtos,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// When the new account is the default, existing defaults are cleared first. That change is
    /// only tracked, not saved, so the one SaveChangesAsync below writes both the cleared flags and
    /// the insert.
    /// </summary>
    public async Task CreateAsync(int personId, PersonBankAccountDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ثبت حساب بانکی جدید برای شخص {PersonId}", personId);
        try
        {
            if (input.IsDefault)
            {
                await UnsetDefaultBanksAsync(personId, cancellationToken);
            }

            // ✅ ثبت در کانتکست
            _dbContext.PersonBankAccounts.Add(new PersonBankAccount
            {
                PersonId = personId,
                BankId = (IranianBank)input.BankId,
                AccountNumber = input.AccountNumber,
                CardNumber = input.CardNumber,
                Iban = input.Iban,
                BranchName = input.BranchName,
                IsDefault = input.IsDefault
            });

            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("حساب بانکی برای شخص {PersonId} با موفقیت ثبت شد.", personId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در ثبت حساب بانکی جدید برای شخص {PersonId}", personId);
            throw;
        }
    }

    /// <summary>
    /// FindAsync returns a tracked entity, so the property assignments below are picked up by
    /// SaveChangesAsync without calling Update.
    /// </summary>
    public async Task UpdateAsync(int accountId, PersonBankAccountDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ویرایش حساب بانکی با شناسه {AccountId}", accountId);

        // ✅ مستقیماً در کانتکست ردیابی می‌کنیم
        var bank = await _dbContext.PersonBankAccounts.FindAsync(new object[] { accountId });
        if (bank != null)
        {
            try
            {
                // Other defaults are cleared only when the account changes from non-default to
                // default. Clearing IsDefault on the current default leaves the person with no
                // default account.
                if (input.IsDefault && !bank.IsDefault)
                {
                    await UnsetDefaultBanksAsync(bank.PersonId, cancellationToken);
                }

                bank.BankId = (IranianBank)input.BankId;
                bank.AccountNumber = input.AccountNumber;
                bank.CardNumber = input.CardNumber;
                bank.Iban = input.Iban;
                bank.BranchName = input.BranchName;
                bank.IsDefault = input.IsDefault;

                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("اطلاعات حساب بانکی {AccountId} ویرایش شد.", accountId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در ویرایش حساب بانکی {AccountId}", accountId);
                throw;
            }
        }
        else
        {
            // A missing id is logged as a warning and the method returns normally without
            // throwing.
            _logger.LogWarning("ویرایش لغو شد: حساب بانکی {AccountId} یافت نشد.", accountId);
        }
    }

    /// <summary>
    /// Removing the default account leaves the person with no default, since no other account is
    /// promoted.
    /// </summary>
    public async Task DeleteAsync(int accountId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست حذف حساب بانکی با شناسه {AccountId}", accountId);

        var bank = await _dbContext.PersonBankAccounts.FindAsync(new object[] { accountId });
        if (bank != null)
        {
            try
            {
                // ✅ مارک کردن در کانتکست برای حذف
                _dbContext.PersonBankAccounts.Remove(bank);
                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("حساب بانکی {AccountId} حذف شد.", accountId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در حذف حساب بانکی {AccountId}", accountId);
                throw;
            }
        }
        else
        {
            _logger.LogWarning("حذف لغو شد: حساب بانکی {AccountId} یافت نشد.", accountId);
        }
    }

    /// <summary>
    /// Loads the person's default accounts as tracked entities and clears their flags in memory
    /// only. The caller must call SaveChangesAsync afterwards for the change to reach the database.
    /// </summary>
    private async Task UnsetDefaultBanksAsync(int personId, CancellationToken ct)
    {
        var defaults = await _dbContext.PersonBankAccounts
            .Where(b => b.PersonId == personId && b.IsDefault)
            .ToListAsync(ct);

        foreach (var b in defaults)
        {
            b.IsDefault = false;
            // ✅ ذخیره در حافظه محلی و رسیدن به دیتابیس همراه با سایر تغییرات
        }
    }
}
