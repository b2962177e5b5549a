/*
 * Manages advance contracts stored through the trading EF Core context. It creates drafts with a
 * generated daily code and the current location, allows edits only while a contract is Draft,
 * reads one contract back into the same DTO used for input, lists contracts with filters and
 * paging, and handles deleting and relinking. Document URLs are kept as one JSON array string,
 * serialized on every write and parsed on read. Status decides what callers may do: only Draft can
 * be edited, Fulfilled cannot be deleted, and either link method forces Fulfilled. Each write
 * method loads the row with FindAsync, changes the tracked entity, then saves once.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.AdvanceContracts;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public class AdvanceContractService : IAdvanceContractService
{
    /// <summary>
    /// Used for every read and write; each public method calls SaveChangesAsync at most once, so
    /// the changes made inside one method are saved together.
    /// </summary>
    private readonly TradingDbContext _dbContext;
    /// <summary>
    /// Consulted only by CreateAsync, so a contract's location is fixed at creation and UpdateAsync
    /// never changes it.
    /// </summary>
    private readonly ITradingLocationResolver _locationResolver;
    /// <summary>
    /// Read only by GenerateCodeAsync, for the code-digits setting.
    /// </summary>
    private readonly ISettingService _settingService;

    public AdvanceContractService(
        TradingDbContext dbContext,
        ITradingLocationResolver locationResolver,
        ISettingService settingService)
    {
        _dbContext = dbContext;
        _locationResolver = locationResolver;
        _settingService = settingService;
    }

    /// <summary>
    /// Builds the next contract code from the existing codes by passing 9 and the configured digit
    /// count, with 2 as the fallback, to the shared daily-code extension. IgnoreQueryFilters lets
    /// rows hidden by global query filters reach the extension too.
    /// </summary>
    private async Task<string> GenerateCodeAsync(CancellationToken ct)
    {
        int digits = await _settingService.GetValueAsync<int>(
            "AdvanceContract.CodeDigits", 2, ct);
        return await _dbContext.Set<AdvanceContract>()
            .IgnoreQueryFilters()
            .Select(x => x.ContractCode)
            .GenerateNextDailyCodeAsync(9, digits, ct);
    }

    public async Task<object> CreateAsync(CreateUpdateAdvanceContractDto input, CancellationToken ct = default)
    {
        // Location and code are awaited one after the other before the entity exists. Status
        // always starts as Draft. WarehouseItemId is kept only for NonCash, so a Cash contract
        // never stores an item id even if one was sent. A null document list is stored as the text
        // "[]".
        var contract = new AdvanceContract
        {
            LocationId          = await _locationResolver.ResolveCurrentLocationIdAsync(ct),
            ContractCode        = await GenerateCodeAsync(ct),
            VendorName          = input.VendorName,
            VendorNationalCode  = input.VendorNationalCode,
            ShipperId           = input.ShipperId,
            GreenhouseCount     = input.GreenhouseCount,
            GreenhouseArea      = input.GreenhouseArea,
            CommissionPercentage= input.CommissionPercentage,
            Type                = input.Type,
            WarehouseItemId     = input.Type == AdvanceContractType.NonCash ? input.WarehouseItemId : null,
            Quantity            = input.Quantity,
            UnitPrice           = input.UnitPrice,
            TotalAmount         = input.TotalAmount,
            GuaranteeDescription= input.GuaranteeDescription,
            StartDate           = input.StartDate,
            EndDate             = input.EndDate,
            DocumentUrls        = JsonSerializer.Serialize(input.DocumentUrls ?? new List<string>()),
            Status              = AdvanceContractStatus.Draft,
        };

        _dbContext.Set<AdvanceContract>().Add(contract);
        await _dbContext.SaveChangesAsync(ct);
        // Id is read after SaveChangesAsync so that a key assigned on save is present; the caller
        // gets only the id and the generated code.
        return new { contract.Id, contract.ContractCode };
    }

    public async Task UpdateAsync(int id, CreateUpdateAdvanceContractDto input, CancellationToken ct = default)
    {
        // FindAsync returns the tracked entity, so the assignments below reach SaveChangesAsync
        // without any Update call.
        var c = await _dbContext.Set<AdvanceContract>().FindAsync(new object[] { id }, ct)
            ?? throw new Exception("قرارداد یافت نشد.");

        // Any status other than Draft blocks editing, including a status set through
        // UpdateStatusAsync.
        if (c.Status != AdvanceContractStatus.Draft)
            throw new Exception("فقط پیش‌نویس‌ها قابل ویرایش هستند.");

        // Code, location and status are left untouched. Switching Type to Cash clears
        // WarehouseItemId, and the document list is fully replaced, so sending null empties it.
        c.VendorName          = input.VendorName;
        c.VendorNationalCode  = input.VendorNationalCode;
        c.ShipperId           = input.ShipperId;
        c.GreenhouseCount     = input.GreenhouseCount;
        c.GreenhouseArea      = input.GreenhouseArea;
        c.CommissionPercentage= input.CommissionPercentage;
        c.Type                = input.Type;
        c.WarehouseItemId     = input.Type == AdvanceContractType.NonCash ? input.WarehouseItemId : null;
        c.Quantity            = input.Quantity;
        c.UnitPrice           = input.UnitPrice;
        c.TotalAmount         = input.TotalAmount;
        c.GuaranteeDescription= input.GuaranteeDescription;
        c.StartDate           = input.StartDate;
        c.EndDate             = input.EndDate;
        c.DocumentUrls        = JsonSerializer.Serialize(input.DocumentUrls ?? new List<string>());

        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task<CreateUpdateAdvanceContractDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // Like UpdateAsync, a missing id throws here, while the delete, document, status and link
        // methods return silently.
        var c = await _dbContext.Set<AdvanceContract>().FindAsync(new object[] { id }, ct)
            ?? throw new Exception("قرارداد یافت نشد.");

        // The input DTO doubles as the read model, so ContractCode and Status are filled here even
        // though CreateAsync and UpdateAsync never read them. A null or blank stored document
        // string gives an empty list.
        return new CreateUpdateAdvanceContractDto
        {
            ContractCode         = c.ContractCode,
            VendorName           = c.VendorName,
            VendorNationalCode   = c.VendorNationalCode,
            ShipperId            = c.ShipperId,
            GreenhouseCount      = c.GreenhouseCount,
            GreenhouseArea       = c.GreenhouseArea,
            CommissionPercentage = c.CommissionPercentage,
            Type                 = c.Type,
            WarehouseItemId      = c.WarehouseItemId,
            Quantity             = c.Quantity,
            UnitPrice            = c.UnitPrice,
            TotalAmount          = c.TotalAmount,
            GuaranteeDescription = c.GuaranteeDescription,
            StartDate            = c.StartDate,
            EndDate              = c.EndDate,
            Status               = c.Status,
            DocumentUrls         = string.IsNullOrWhiteSpace(c.DocumentUrls)
                                    ? new List<string>()
                                    : JsonSerializer.Deserialize<List<string>>(c.DocumentUrls)!,
        };
    }

    public async Task<PagedResultDto<AdvanceContractListDto>> GetPagedListAsync(
        AdvanceContractFilterDto filter, CancellationToken ct = default)
    {
        var query = _dbContext.Set<AdvanceContract>()
            .Include(x => x.Shipper).ThenInclude(s => s.Person)
            .AsNoTracking()
            .AsQueryable();

        // Substring match, so "12" finds every code containing 12.
        if (!string.IsNullOrWhiteSpace(filter.ContractCode))
            query = query.Where(x => x.ContractCode.Contains(filter.ContractCode));

        if (filter.ShipperId.HasValue)
            query = query.Where(x => x.ShipperId == filter.ShipperId.Value);

        if (filter.Statuses != null && filter.Statuses.Any())
        {
            // The ints are cast without range checks; a value that names no status simply matches
            // no row.
            var statusEnums = filter.Statuses.Select(s => (AdvanceContractStatus)s).ToList();
            query = query.Where(x => statusEnums.Contains(x.Status));
        }

        // Both bounds are inclusive and apply to CreatedAt, not to StartDate or EndDate.
        if (filter.DateFrom.HasValue)
            query = query.Where(x => x.CreatedAt >= filter.DateFrom.Value);

        if (filter.DateTo.HasValue)
            query = query.Where(x => x.CreatedAt <= filter.DateTo.Value);

        if (filter.ItemTypes != null && filter.ItemTypes.Any())
        {
            // ItemTypes mixes the token "cash" with warehouse item ids given as text. For ["cash",
            // "12", "abc"], wantsCash is true and wIds is [12], so cash contracts and NonCash
            // contracts for item 12 pass. Non-numeric and non-positive entries are dropped, so a
            // list holding only those matches nothing.
            var wantsCash  = filter.ItemTypes.Contains("cash");
            var wIds       = filter.ItemTypes.Where(t => t != "cash")
                                             .Select(t => int.TryParse(t, out var n) ? n : 0)
                                             .Where(id => id > 0).ToList();
            query = query.Where(x =>
                (wantsCash && x.Type == AdvanceContractType.Cash) ||
                (wIds.Any() && x.Type == AdvanceContractType.NonCash &&
                 x.WarehouseItemId.HasValue && wIds.Contains(x.WarehouseItemId.Value)));
        }

        // A contract matches on the shipper's name, on a NonCash item title, or, for a Cash
        // contract, when the term is part of the fixed cash label that is also shown as ItemName.
        if (!string.IsNullOrWhiteSpace(filter.Term))
            query = query.Where(x =>
                x.Shipper.Person.FullName.Contains(filter.Term) ||
                (x.Type == AdvanceContractType.NonCash &&
                 x.WarehouseItem != null &&
                 x.WarehouseItem.Title.Contains(filter.Term)) ||
                (x.Type == AdvanceContractType.Cash && "وجه نقد".Contains(filter.Term)));

        // CreatedAt is the only sort key, so rows with equal timestamps have no guaranteed
        // relative order.
        query = filter.SortDescending
            ? query.OrderByDescending(x => x.CreatedAt)
            : query.OrderBy(x => x.CreatedAt);

        // Every matching id is loaded and paging happens in memory, so TotalCount is the full
        // count. Page 3 with PageSize 20 keeps positions 40 to 59. A Page of 0 or below gives a
        // negative skip, which Skip treats as zero.
        var allIds  = await query.Select(x => x.Id).ToListAsync(ct);
        var pagedIds = allIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // Second query: it loads full rows with shipper, person and warehouse item for just the
        // paged ids, and it applies no ordering.
        var records = await _dbContext.Set<AdvanceContract>()
            .Include(x => x.Shipper).ThenInclude(s => s.Person)
            .Include(x => x.WarehouseItem)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(ct);

        // Joining from pagedIds restores the first query's order, because Enumerable.Join keeps
        // the order of its outer sequence; an id whose row vanished between the two queries is
        // dropped. HasDocuments treats "[]", the text an empty list serializes to, as having no
        // documents.
        var dtos = pagedIds.Join(records, id => id, r => r.Id, (id, r) => new AdvanceContractListDto
        {
            Id              = r.Id,
            ContractCode    = r.ContractCode,
            ShipperId       = r.ShipperId,
            ShipperName     = r.Shipper.Person.FullName,
            ShipperLegacyId = r.Shipper.Person.LegacyId,
            WarehouseItemId = r.WarehouseItemId,
            Quantity        = r.Quantity,
            UnitPrice       = r.UnitPrice,
            ItemName        = r.Type == AdvanceContractType.Cash ? "وجه نقد" : (r.WarehouseItem?.Title ?? "نامشخص"),
            Type            = r.Type,
            TotalAmount     = r.TotalAmount,
            Status          = r.Status,
            CreatedAt       = r.CreatedAt,
            HasDocuments    = !string.IsNullOrWhiteSpace(r.DocumentUrls) && r.DocumentUrls != "[]",
        }).ToList();

        // Page and PageSize echo the request unchanged, even when they select an empty page.
        return new PagedResultDto<AdvanceContractListDto>
        {
            Data       = dtos,
            TotalCount = allIds.Count,
            Page       = filter.Page,
            PageSize   = filter.PageSize,
        };
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var e = await _dbContext.Set<AdvanceContract>().FindAsync(new object[] { id }, ct);
        if (e == null) return;
        // Fulfilled contracts cannot be deleted because a payment or stock issue points at them. A
        // missing id returns quietly.
        if (e.Status == AdvanceContractStatus.Fulfilled)
            throw new Exception("قرارداد تخصیص یافته قابل حذف نیست.");
        // A contract moved out of Fulfilled through UpdateStatusAsync becomes deletable again.
        _dbContext.Set<AdvanceContract>().Remove(e);
        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task UpdateDocumentsAsync(int id, List<string> documentUrls, CancellationToken ct = default)
    {
        // There is no status check, so documents can be replaced on Draft and Fulfilled contracts
        // alike; a null list stores "[]".
        var c = await _dbContext.Set<AdvanceContract>().FindAsync(new object[] { id }, ct);
        if (c == null) return;
        c.DocumentUrls = JsonSerializer.Serialize(documentUrls ?? new List<string>());
        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task UpdateStatusAsync(int id, int statusId, CancellationToken ct = default)
    {
        var c = await _dbContext.Set<AdvanceContract>().FindAsync(new object[] { id }, ct);
        if (c == null) return;
        // The int is cast straight to the enum. This is the only method here that can move a
        // contract out of Fulfilled, which reopens editing and deletion.
        c.Status = (AdvanceContractStatus)statusId;
        await _dbContext.SaveChangesAsync(ct);
    }

    // ── وقتی تراکنش مالی لینک می‌شود، وضعیت را به Fulfilled تغییر می‌دهد
    public async Task LinkFinancialTransactionAsync(int id, int transactionId, CancellationToken ct = default)
    {
        var c = await _dbContext.Set<AdvanceContract>().FindAsync(new object[] { id }, ct);
        if (c == null) return;
        // Any earlier transaction id is replaced. The transaction row itself is neither loaded nor
        // updated, unlike the two-sided warehouse issue link below.
        c.FinancialTransactionId = transactionId;
        // Linking always sets Fulfilled, whatever the status was before, which blocks deletion and
        // editing.
        c.Status = AdvanceContractStatus.Fulfilled; // تغییر وضعیت به تخصیص یافته
        await _dbContext.SaveChangesAsync(ct);
    }

    // ── وقتی حواله انبار لینک می‌شود، وضعیت را به Fulfilled تغییر می‌دهد
    public async Task LinkWarehouseIssueAsync(int id, int issueId, CancellationToken ct = default)
    {
        var c = await _dbContext.Set<AdvanceContract>().FindAsync(new object[] { id }, ct);
        if (c == null) return;
        // Same transition as a financial link; an existing issue id is overwritten and that
        // issue no longer points at the contract.
        var previous = c.WarehouseIssueId.HasValue && c.WarehouseIssueId != issueId ? await _dbContext.Set<WarehouseIssue>().FindAsync(new object[] { c.WarehouseIssueId.Value }, ct) : null;
        // The back-reference is cleared only if it still names this contract, so an issue already
        // moved to another contract keeps its link.
        if (previous != null && previous.AdvanceContractId == id) previous.AdvanceContractId = null;
        c.WarehouseIssueId = issueId;
        // If no row matches the new issue id, the contract still records that id and still becomes
        // Fulfilled.
        var issue = await _dbContext.Set<WarehouseIssue>().FindAsync(new object[] { issueId }, ct);
        if (issue != null) issue.AdvanceContractId = id;
        c.Status = AdvanceContractStatus.Fulfilled; // تغییر وضعیت به تخصیص یافته
        // The cleared old issue, the new issue and the contract are all written by this one call.
        await _dbContext.SaveChangesAsync(ct);
    }
}
