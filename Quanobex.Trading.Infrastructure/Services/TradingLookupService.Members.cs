/*
 * Builds the LookupItemDto lists that pickers use. The search methods filter a table by an
 * optional free-text term, and the list methods return active rows in a fixed order. Every query
 * is read-only (AsNoTracking). Some methods project straight into DTOs inside the query. Others
 * first load a few columns or whole rows and map them in memory, where calls such as
 * GetDisplayName and JsonSerializer.Serialize run. Per-item extras travel in ExtraData, as a JSON
 * object or a plain invariant-culture string, and RelatedId carries a linked id or code.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// The fields and constructor the other pieces use, and the lookups that had no body, written after the sibling lookups.
/// </summary>
public partial class TradingLookupService : ITradingLookupService
{
    private readonly TradingDbContext _dbContext;
    private readonly IGlobalSettingService _globalSettingService;

    public TradingLookupService(TradingDbContext dbContext, IGlobalSettingService globalSettingService)
    {
        _dbContext = dbContext;
        _globalSettingService = globalSettingService;
    }

    /// <summary>
    /// Invoice assignees are looked up exactly as customers, with the same term and token.
    /// </summary>
    public Task<List<LookupItemDto>> SearchInvoiceAssigneesAsync(string term, CancellationToken cancellationToken = default)
        => GetCustomerLookupAsync(term, cancellationToken);

    public async Task<List<LookupItemDto>> SearchPersonsWithMobileAsync(string term, CancellationToken cancellationToken = default)
    {
        // TryParse gives false for null, empty or non-numeric terms, so "125" matches LegacyId 125
        // while "ab" leaves legacyId at 0, which the isNumber guard keeps from matching rows whose
        // LegacyId is 0.
        bool isNumber = int.TryParse(term, out int legacyId);
        // Only persons with a non-empty mobile are considered, and a blank term returns all of
        // them with no row limit. The explicit null options argument is needed because an
        // expression tree cannot contain a call that relies on optional parameters.
        var results = await _dbContext.Persons
            .AsNoTracking()
            .Where(p => p.Mobile != null && p.Mobile != "")
            .Where(p => string.IsNullOrWhiteSpace(term) || p.FullName.Contains(term) || p.Mobile.Contains(term) || (isNumber && p.LegacyId == legacyId))
            .Select(p => new LookupItemDto
            {
                Id = p.Id,
                Title = p.FullName,
                SubTitle = p.Mobile,
                ExtraData = JsonSerializer.Serialize(new { mobile = p.Mobile, legacyId = p.LegacyId }, (JsonSerializerOptions?)null)
            })
            .ToListAsync(cancellationToken);

        // The query has no ordering, so the final order comes from SortLookupResults, called with
        // the term and true.
        return SortLookupResults(results, term, true);
    }

    public async Task<List<LookupItemDto>> SearchVehiclesAsync(string term, CancellationToken cancellationToken = default)
    {
        // Vehicles match on plate number only. SubTitle stays null when no type is linked, and
        // RelatedId carries the default driver's id.
        var results = await _dbContext.Vehicles
            .AsNoTracking()
            .Where(v => string.IsNullOrWhiteSpace(term) || v.PlateNumber.Contains(term))
            .Select(v => new LookupItemDto
            {
                Id = v.Id,
                Title = v.PlateNumber,
                SubTitle = v.Type != null ? v.Type.Title : null,
                RelatedId = v.DefaultDriverId
            })
            .ToListAsync(cancellationToken);

        return SortLookupResults(results, term, true);
    }

    public async Task<List<LookupItemDto>> SearchProductsAsync(string term, CancellationToken cancellationToken = default)
    {
        // The numeric-term handling is the same as in the person search.
        bool isNumber = int.TryParse(term, out int legacyId);
        // Ordering by SortOrder and then Name comes before Take(40), so the 40 returned rows are
        // the first ones in that order. This result is not passed through SortLookupResults.
        var products = await _dbContext.Products
            .AsNoTracking()
            .Where(p => string.IsNullOrWhiteSpace(term) || p.Name.Contains(term) || (isNumber && p.LegacyId == legacyId))
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .Take(40)
            .Select(p => new { p.Id, p.Name, p.LegacyId, p.ControlMethod, p.ImageUrl })
            .ToListAsync(cancellationToken);

        // SubTitle shows the code label only when LegacyId is above 0. ControlMethod is cast to
        // int, so the JSON holds a number rather than an enum name.
        return products.Select(p => new LookupItemDto
        {
            Id = p.Id,
            Title = p.Name,
            SubTitle = p.LegacyId > 0 ? $"کد: {p.LegacyId}" : null,
            ImageUrl = p.ImageUrl,
            ExtraData = JsonSerializer.Serialize(new { controlMethod = (int)p.ControlMethod })
        }).ToList();
    }

    public async Task<List<LookupItemDto>> GetPackagingTypesAsync(CancellationToken cancellationToken = default)
    {
        // Only active packaging types are returned, ordered by title.
        var types = await _dbContext.PackagingTypes
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Title)
            .Select(p => new { p.Id, p.Title, p.DefaultWeight })
            .ToListAsync(cancellationToken);

        // DefaultWeight is formatted with the invariant culture, so a value such as 12.5 always
        // reaches the client as "12.5", whatever the server culture.
        return types.Select(p => new LookupItemDto
        {
            Id = p.Id,
            Title = p.Title,
            ExtraData = p.DefaultWeight.ToString(System.Globalization.CultureInfo.InvariantCulture)
        }).ToList();
    }

    public Task<List<LookupItemDto>> GetBanksAsync(CancellationToken cancellationToken = default)
    {
        // Banks come from the IranianBank enum, not the database. Id is the enum's integer value
        // and Title is its display name. No I/O happens, so an already-completed task is returned.
        var banks = Enum.GetValues<IranianBank>()
            .Select(b => new LookupItemDto { Id = (int)b, Title = b.GetDisplayName() })
            .ToList();
        return Task.FromResult(banks);
    }

    public async Task<List<LookupItemDto>> SearchCustomersByAliasAsync(string term, CancellationToken cancellationToken = default)
    {
        // Customers without an alias are excluded, so the ! operators below only silence nullable
        // warnings. The term matches either the alias or the linked person's full name.
        var results = await _dbContext.Customers
            .AsNoTracking()
            .Where(c => c.Alias != null && c.Alias != "")
            .Where(c => string.IsNullOrWhiteSpace(term) || c.Alias!.Contains(term) || c.Person.FullName.Contains(term))
            .Select(c => new LookupItemDto
            {
                Id = c.Id,
                Title = c.Alias!,
                SubTitle = c.Person.FullName,
                RelatedId = c.PersonId,
                ExtraData = JsonSerializer.Serialize(new { categoryId = c.CategoryId, mobile = c.Person.Mobile, personId = c.PersonId }, (JsonSerializerOptions?)null)
            })
            .ToListAsync(cancellationToken);

        return SortLookupResults(results, term, true);
    }

    public async Task<List<LookupItemDto>> GetVehicleTypesAsync(CancellationToken cancellationToken = default)
    {
        var types = await _dbContext.VehicleTypes
            .AsNoTracking()
            .Where(v => v.IsActive)
            .OrderBy(v => v.SortOrder)
            .Select(v => new { v.Id, v.Title, v.Capacity })
            .ToListAsync(cancellationToken);

        return types.Select(v => new LookupItemDto
        {
            Id = v.Id,
            Title = v.Title,
            ExtraData = v.Capacity.ToString(System.Globalization.CultureInfo.InvariantCulture)
        }).ToList();
    }

    public async Task<List<LookupItemDto>> GetSystemBankAccountsAsync(CancellationToken cancellationToken = default)
    {
        // All system bank accounts are loaded as whole entities, with no active filter, and mapped
        // in memory. RelatedId carries LegacyId rather than a foreign key.
        var accounts = await _dbContext.SystemBankAccounts
            .AsNoTracking()
            .OrderBy(a => a.Title)
            .ToListAsync(cancellationToken);

        return accounts.Select(a => new LookupItemDto
        {
            Id = a.Id,
            Title = a.Title,
            SubTitle = a.BankId.GetDisplayName(),
            RelatedId = a.LegacyId,
            ExtraData = JsonSerializer.Serialize(new { bankId = (int)a.BankId, hasPos = a.HasPos, isDefaultPos = a.IsDefaultPos, accountNumber = a.AccountNumber, cardNumber = a.CardNumber })
        }).ToList();
    }

    public async Task<List<LookupItemDto>> GetTransactionTypesAsync(CancellationToken cancellationToken = default)
    {
        var types = await _dbContext.TransactionTypes
            .AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.Title)
            .Select(t => new { t.Id, t.Title, t.BaseMethod })
            .ToListAsync(cancellationToken);

        // RelatedId holds the BaseMethod enum value as an int, not a row id.
        return types.Select(t => new LookupItemDto
        {
            Id = t.Id,
            Title = t.Title,
            RelatedId = (int)t.BaseMethod
        }).ToList();
    }

    public async Task<List<LookupItemDto>> GetBankTransactionFeeRulesAsync(CancellationToken cancellationToken = default)
    {
        // Include loads TransactionType together with each rule, so its Title can be read during
        // the in-memory mapping after the query has run.
        var rules = await _dbContext.BankTransactionFeeRules
            .AsNoTracking()
            .Include(r => r.TransactionType)
            .ToListAsync(cancellationToken);

        // When BankId is null, SubTitle stays null and bankId serializes as null. With default
        // serializer options the other keys keep their C# names, such as "FixedAmount".
        return rules.Select(r => new LookupItemDto
        {
            Id = r.Id,
            Title = r.TransactionType.Title,
            SubTitle = r.BankId.HasValue ? r.BankId.Value.GetDisplayName() : null,
            RelatedId = r.TransactionTypeId,
            ExtraData = JsonSerializer.Serialize(new
            {
                bankId = (int?)r.BankId,
                r.FixedAmount,
                r.Percentage,
                r.MinAmount,
                r.MaxAmount,
                r.StepAmount,
                r.StepFee
            })
        }).ToList();
    }

    public async Task<List<LookupItemDto>> GetPersonMessengersAsync(int personId, CancellationToken cancellationToken = default)
    {
        // Only the person's active messengers are returned. Ordering descending on a bool puts the
        // default one first, and rows with equal IsDefault have no defined order.
        var messengers = await _dbContext.PersonMessengers
            .AsNoTracking()
            .Where(m => m.PersonId == personId && m.IsActive)
            .OrderByDescending(m => m.IsDefault)
            .ToListAsync(cancellationToken);

        // SubTitle falls back to FirstName when Username is null.
        return messengers.Select(m => new LookupItemDto
        {
            Id = m.Id,
            Title = m.Provider,
            SubTitle = m.Username ?? m.FirstName,
            RelatedId = m.PersonId,
            ExtraData = JsonSerializer.Serialize(new { chatId = m.ChatId, isDefault = m.IsDefault })
        }).ToList();
    }

    public async Task<List<LookupItemDto>> GetCustomerCategoriesAsync(CancellationToken cancellationToken = default)
    {
        // ExtraData carries the category's ColorHex string unchanged.
        return await _dbContext.CustomerCategories
            .AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.SortOrder)
            .Select(c => new LookupItemDto
            {
                Id = c.Id,
                Title = c.Title,
                ExtraData = c.ColorHex
            })
            .ToListAsync(cancellationToken);
    }
}
