/*
 * Manages shippers, their sources and the products linked to each source through the Entity
 * Framework context. The list reads share a two-step paging scheme. The filtered, ordered query
 * yields only ids, and the requested page of ids is cut in memory. Then the full rows for that
 * page are loaded and put back into id order. Shipper and source writes save first, then broadcast
 * a LookupDataChanged message for Shippers, and creates and updates also publish an integration
 * event rebuilt from the stored person. Shipper and source deletes are refused while any cargo
 * reception points at them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Shippers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Trading.Infrastructure.Services;

public class ShipperService : IShipperService
{
    private readonly TradingDbContext _dbContext;
    private readonly ILegacyPersonSynchronizer _legacyPersonSynchronizer;
    /// <summary>
    /// Read only by GetPagedListAsync, for the profile requirement flags.
    /// </summary>
    private readonly Quanobex.Shared.Kernel.Interfaces.ISettingService _settingService;
    /// <summary>
    /// Broadcasts LookupDataChanged for Shippers after shipper and source writes.
    /// </summary>
    private readonly Quanobex.Shared.Application.Interfaces.IAppNotificationService _appNotificationService;
    private readonly ILogger<ShipperService> _logger;
    /// <summary>
    /// Receives the PersonUpdatedIntegrationEvent built in PublishPersonUpdateAsync.
    /// </summary>
    private readonly IEventPublisher _eventPublisher;

    public ShipperService(
        TradingDbContext dbContext,
        ILegacyPersonSynchronizer legacyPersonSynchronizer,
        Quanobex.Shared.Kernel.Interfaces.ISettingService settingService,
        Quanobex.Shared.Application.Interfaces.IAppNotificationService appNotificationService,
        ILogger<ShipperService> logger,
        IEventPublisher eventPublisher)
    {
        _dbContext = dbContext;
        _legacyPersonSynchronizer = legacyPersonSynchronizer;
        _settingService = settingService;
        _appNotificationService = appNotificationService;
        _logger = logger;
        _eventPublisher = eventPublisher;
    }

    /// <summary>
    /// Rebuilds the full person snapshot from the database, so it must run after SaveChangesAsync.
    /// A missing person ends the call with nothing published. Roles are joined in the fixed order
    /// Customer, Shipper, Driver, so a person with customer and shipper roles gives
    /// "Customer,Shipper".
    /// </summary>
    private async Task PublishPersonUpdateAsync(int personId, CancellationToken ct = default)
    {
        var person = await _dbContext.Persons
            .Include(p => p.CustomerRole)
            .Include(p => p.DriverRole)
            .Include(p => p.ShipperRole)
            .ThenInclude(s => s!.Sources)
            .FirstOrDefaultAsync(p => p.Id == personId, ct);

        if (person == null) return;

        var roles = new List<string>();
        if (person.CustomerRole != null) roles.Add("Customer");
        if (person.ShipperRole != null) roles.Add("Shipper");
        if (person.DriverRole != null) roles.Add("Driver");

        var sources = new List<PersonUpdatedIntegrationEvent.SourceDto>();
        // Sources flagged IsDeleted are left out, and a source with no LegacyPersonId is sent with
        // LegacyId 0. A person without a shipper role gets an empty list rather than null.
        if (person.ShipperRole?.Sources != null)
        {
            sources = person.ShipperRole.Sources
                .Where(s => !s.IsDeleted)
                .Select(s => new PersonUpdatedIntegrationEvent.SourceDto
                {
                    SourceId = s.Id,
                    LegacyId = s.LegacyPersonId ?? 0,
                    Title = s.Title
                }).ToList();
        }

        var ev = new PersonUpdatedIntegrationEvent
        {
            PersonId = person.Id,
            LegacyId = person.LegacyId,
            FullName = person.FullName,
            Mobile = person.Mobile,
            NationalCode = person.NationalCode,
            Roles = string.Join(",", roles),
            Sources = sources
        };

        await _eventPublisher.PublishAsync(ev);
    }

    public async Task<PagedResultDto<ShipperListDto>> GetPagedListAsync(ShipperFilterDto filter, CancellationToken cancellationToken = default)
    {
        // Falls back to a new ProfileRequirementSettings when the "Shipper.ProfileRequirements"
        // setting is absent. The same flags drive both the incomplete-only filter and each row's
        // IsIncomplete value.
        var reqSettings = await _settingService.GetValueAsync<Quanobex.Trading.Application.DTOs.Settings.ProfileRequirementSettings>("Shipper.ProfileRequirements", new Quanobex.Trading.Application.DTOs.Settings.ProfileRequirementSettings(), cancellationToken);

        var query = _dbContext.Shippers
            .Include(s => s.Person)
            .Include(s => s.Sources)
            .AsNoTracking()
            .AsQueryable();

        // A term matches when it appears in the person's full name or in the title of any of the
        // shipper's sources, so a shipper can match through a source title alone.
        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            query = query.Where(s =>
                (s.Person.FullName != null && s.Person.FullName.Contains(filter.Term)) ||
                s.Sources.Any(src => src.Title != null && src.Title.Contains(filter.Term)));
        }

        // Mobile and national code match as substrings, so a partial number finds every shipper
        // whose value contains it.
        if (!string.IsNullOrWhiteSpace(filter.Mobile))
        {
            query = query.Where(s => s.Person.Mobile != null && s.Person.Mobile.Contains(filter.Mobile));
        }

        if (!string.IsNullOrWhiteSpace(filter.NationalCode))
        {
            query = query.Where(s => s.Person.NationalCode != null && s.Person.NationalCode.Contains(filter.NationalCode));
        }

        // Matches shippers that have at least one source with this legacy id, however many sources
        // they have.
        if (filter.LegacyId.HasValue)
        {
            query = query.Where(s => s.Sources.Any(src => src.LegacyPersonId == filter.LegacyId.Value));
        }

        // A blank full name always counts as incomplete. Mobile, national code, birth date and
        // bank account count only when the matching Require flag is set. This predicate must stay
        // in step with the IsIncomplete expression below, or filtered rows could show as complete.
        if (filter.IsIncompleteOnly == true)
        {
            query = query.Where(s => 
                (string.IsNullOrWhiteSpace(s.Person.FullName)) ||
                (reqSettings.RequireMobile && string.IsNullOrWhiteSpace(s.Person.Mobile)) ||
                (reqSettings.RequireNationalCode && string.IsNullOrWhiteSpace(s.Person.NationalCode)) ||
                (reqSettings.RequireBirthDate && s.Person.BirthDate == null) ||
                (reqSettings.RequireBankAccount && !s.Person.BankAccounts.Any()));
        }

        // Value 0 selects shippers with no default contract type, and positive values are cast to
        // ContractType. For example [0, 2] keeps null-type shippers and type 2, while [0] keeps
        // only null-type ones. A list holding only negative values adds no filter.
        if (filter.DefaultContractTypes != null && filter.DefaultContractTypes.Any())
        {
            var hasBlank = filter.DefaultContractTypes.Contains(0); // 0 represents "Undefined"
            var validTypes = filter.DefaultContractTypes.Where(t => t > 0).Select(t => (ContractType)t).ToList();

            if (hasBlank && validTypes.Any())
            {
                query = query.Where(s => s.DefaultContractType == null || validTypes.Contains(s.DefaultContractType.Value));
            }
            else if (hasBlank)
            {
                query = query.Where(s => s.DefaultContractType == null);
            }
            else if (validTypes.Any())
            {
                query = query.Where(s => s.DefaultContractType != null && validTypes.Contains(s.DefaultContractType.Value));
            }
        }

        // Sort keys are compared lower-cased. An unknown key sorts by Id in the requested
        // direction, while an empty key falls through to Id descending below.
        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // Under legacyid, only a shipper with exactly one source sorts by that source's
            // LegacyPersonId. Shippers with none or several sort as 0, which matches how LegacyId
            // is shown in the list.
            query = filter.SortBy.ToLower() switch
            {
                "legacyid" => filter.SortDescending ? query.OrderByDescending(s => s.Sources.Count == 1 ? s.Sources.FirstOrDefault()!.LegacyPersonId : 0) : query.OrderBy(s => s.Sources.Count == 1 ? s.Sources.FirstOrDefault()!.LegacyPersonId : 0),
                "fullname" => filter.SortDescending ? query.OrderByDescending(s => s.Person.FullName) : query.OrderBy(s => s.Person.FullName),
                "mobile" => filter.SortDescending ? query.OrderByDescending(s => s.Person.Mobile) : query.OrderBy(s => s.Person.Mobile),
                "nationalcode" => filter.SortDescending ? query.OrderByDescending(s => s.Person.NationalCode) : query.OrderBy(s => s.Person.NationalCode),
                "defaultcontracttype" => filter.SortDescending ? query.OrderByDescending(s => s.DefaultContractType) : query.OrderBy(s => s.DefaultContractType),
                _ => filter.SortDescending ? query.OrderByDescending(s => s.Id) : query.OrderBy(s => s.Id)
            };
        }
        else
        {
            query = query.OrderByDescending(s => s.Id);
        }

        // Only ids are pulled for the whole filtered set, which gives the total count and lets the
        // page be cut in memory. With Page 3 and PageSize 20, Skip 40 and Take 20 return positions
        // 41 to 60. A Page below 1 makes the skip negative, which Skip treats as zero.
        var ids = await query.Select(x => x.Id).ToListAsync(cancellationToken);
        var totalCount = ids.Count;
        var pagedIds = ids.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        // A page past the end returns the real total with no Data set.
        if (!pagedIds.Any())
        {
            return new PagedResultDto<ShipperListDto> { TotalCount = totalCount, Page = filter.Page, PageSize = filter.PageSize };
        }

        // Loads the page's rows with person, bank accounts and sources using split queries. The
        // Contains filter does not keep the sorted order, so the Join below walks pagedIds to
        // restore it.
        var data = await _dbContext.Shippers
            .Include(s => s.Person).ThenInclude(p => p.BankAccounts)
            .Include(s => s.Sources)
            .AsSplitQuery()
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        // Join keeps the order of the outer sequence, so the DTOs follow pagedIds. LegacyId is
        // shown only when there is exactly one source, otherwise 0.
        var dtos = pagedIds.Join(data, id => id, r => r.Id, (id, r) => r)
            .Select(s => new ShipperListDto
            {
                Id = s.Id,
                PersonId = s.PersonId,
                FullName = s.Person.FullName,
                Mobile = s.Person.Mobile,
                NationalCode = s.Person.NationalCode,
                Address = s.Person.Address,
                LegacyId = s.Sources.Count == 1 ? s.Sources.First().LegacyPersonId ?? 0 : 0,
                DefaultContractType = s.DefaultContractType,
                IsIncomplete = string.IsNullOrWhiteSpace(s.Person.FullName) ||
                               (reqSettings.RequireMobile && string.IsNullOrWhiteSpace(s.Person.Mobile)) ||
                               (reqSettings.RequireNationalCode && string.IsNullOrWhiteSpace(s.Person.NationalCode)) ||
                               (reqSettings.RequireBirthDate && s.Person.BirthDate == null) ||
                               (reqSettings.RequireBankAccount && !s.Person.BankAccounts.Any())
            }).ToList();

        return new PagedResultDto<ShipperListDto>
        {
            Data = dtos,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Throws a plain Exception when the id is unknown. The returned DTO carries only person fields
    /// and the default contract type, not sources.
    /// </summary>
    public async Task<CreateUpdateShipperDto> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var shipper = await _dbContext.Shippers.Include(s => s.Person).FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
        if (shipper == null)
        {
            _logger.LogWarning("صاحب بار با شناسه {ShipperId} یافت نشد.", id);
            throw new Exception("صاحب بار یافت نشد.");
        }

        return new CreateUpdateShipperDto
        {
            FullName = shipper.Person.FullName,
            Mobile = shipper.Person.Mobile,
            NationalCode = shipper.Person.NationalCode,
            Address = shipper.Person.Address,
            DefaultContractType = shipper.DefaultContractType
        };
    }

    /// <summary>
    /// Inserts the person, its shipper role and one default source titled with the full name in a
    /// single SaveChangesAsync. The save comes first so the generated person id exists for the log
    /// and for PublishPersonUpdateAsync. FullName must be non-null, while a null Address stays
    /// null.
    /// </summary>
    public async Task CreateAsync(CreateUpdateShipperDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ثبت صاحب بار جدید: {FullName}", input.FullName);
        try
        {
            var person = new Person
            {
                FullName = input.FullName.ToPersianString(),
                Mobile = input.Mobile,
                NationalCode = input.NationalCode,
                Address = input.Address?.ToPersianString(),
                ShipperRole = new Shipper
                {
                    DefaultContractType = input.DefaultContractType,
                    Sources = new List<ShipperSource>
                    {
                        new ShipperSource
                        {
                            Title = input.FullName.ToPersianString() // Default Source
                        }
                    }
                }
            };

            _dbContext.Persons.Add(person);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("صاحب بار جدید با شناسه {PersonId} ثبت شد.", person.Id);
            // A failure in the broadcast or the event publish is logged and rethrown, even though
            // the shipper is already stored.
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Shippers");
            await PublishPersonUpdateAsync(person.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان ثبت صاحب بار جدید: {FullName}", input.FullName);
            throw;
        }
    }

    /// <summary>
    /// The lookup sits outside the try, so an unknown id logs only a warning and throws without the
    /// error log.
    /// </summary>
    public async Task UpdateAsync(int id, CreateUpdateShipperDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ویرایش اطلاعات صاحب بار با شناسه {ShipperId}", id);
        var shipper = await _dbContext.Shippers
            .Include(s => s.Person)
            .Include(s => s.Sources)
            .FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

        if (shipper == null)
        {
            _logger.LogWarning("ویرایش لغو شد: صاحب بار {ShipperId} یافت نشد.", id);
            throw new Exception("صاحب بار یافت نشد.");
        }

        try
        {
            shipper.Person.FullName = input.FullName.ToPersianString();
            shipper.Person.Mobile = input.Mobile;
            shipper.Person.NationalCode = input.NationalCode;
            shipper.Person.Address = input.Address?.ToPersianString();
            shipper.DefaultContractType = input.DefaultContractType;
            // Clearing IsSyncedToLegacy marks the edited person as not yet synced with the legacy
            // data.
            shipper.Person.IsSyncedToLegacy = false;

            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("اطلاعات صاحب بار {ShipperId} بروزرسانی شد.", id);
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Shippers");
            await PublishPersonUpdateAsync(shipper.Person.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در ویرایش صاحب بار {ShipperId}", id);
            throw;
        }
    }

    /// <summary>
    /// The cargo check runs before the lookup, so it also runs for ids that do not exist. Any cargo
    /// reception whose source belongs to this shipper blocks the delete with an exception.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست حذف صاحب بار با شناسه {ShipperId}", id);
        var hasCargo = await _dbContext.CargoReceptions.AnyAsync(r => r.Source != null && r.Source.ShipperId == id, cancellationToken);

        if (hasCargo)
        {
            throw new Exception("این شخص دارای سابقه پذیرش بار است و قابل حذف نمی‌باشد.");
        }

        // Customer and driver roles are loaded only to decide whether the person row can go too.
        var shipper = await _dbContext.Shippers.Include(s => s.Person).ThenInclude(p => p.CustomerRole).Include(s => s.Person).ThenInclude(p => p.DriverRole).FirstOrDefaultAsync(s => s.Id == id, cancellationToken);
        if (shipper != null)
        {
            try
            {
                var person = shipper.Person;
                
                _dbContext.Shippers.Remove(shipper);

                // The person is removed only when it holds no other role; otherwise just the
                // shipper row is deleted. Both removals commit in the same save.
                if (person.CustomerRole == null && person.DriverRole == null)
                {
                    _dbContext.Persons.Remove(person);
                }

                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("صاحب بار {ShipperId} با موفقیت حذف شد.", id);
                await _appNotificationService.SendToAllAsync("LookupDataChanged", "Shippers");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در حذف صاحب بار {ShipperId}", id);
                throw;
            }
        }
        else
        {
            // An unknown id is only logged here, unlike UpdateAsync and GetByIdAsync, which throw.
            _logger.LogWarning("حذف لغو شد: صاحب بار {ShipperId} یافت نشد.", id);
        }
    }

    /// <summary>
    /// Lists one shipper's sources with the same ids-then-rows paging as GetPagedListAsync. A null
    /// SortBy reaches the default arm and sorts by Id in the direction SortDescending gives.
    /// </summary>
    public async Task<PagedResultDto<ShipperSourceDto>> GetSourcesAsync(ShipperSourceFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.ShipperSources
            .AsNoTracking()
            .Where(s => s.ShipperId == filter.ShipperId);

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            query = query.Where(s => s.Title.Contains(filter.Term));
        }

        if (filter.LegacyId.HasValue)
        {
            query = query.Where(s => s.LegacyPersonId == filter.LegacyId.Value);
        }

        query = filter.SortBy?.ToLower() switch
        {
            "legacyid" => filter.SortDescending ? query.OrderByDescending(s => s.LegacyPersonId) : query.OrderBy(s => s.LegacyPersonId),
            "title" => filter.SortDescending ? query.OrderByDescending(s => s.Title) : query.OrderBy(s => s.Title),
            "area" => filter.SortDescending ? query.OrderByDescending(s => s.Area) : query.OrderBy(s => s.Area),
            _ => filter.SortDescending ? query.OrderByDescending(s => s.Id) : query.OrderBy(s => s.Id)
        };

        var ids = await query.Select(x => x.Id).ToListAsync(cancellationToken);
        var totalCount = ids.Count;
        var pagedIds = ids.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        if (!pagedIds.Any())
        {
            return new PagedResultDto<ShipperSourceDto> { TotalCount = totalCount, Page = filter.Page, PageSize = filter.PageSize };
        }

        var data = await _dbContext.ShipperSources
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        // Join restores the sorted id order, and sources without a LegacyPersonId show LegacyId 0.
        var dtos = pagedIds.Join(data, id => id, r => r.Id, (id, r) => r)
            .Select(s => new ShipperSourceDto
            {
                Id = s.Id,
                Title = s.Title,
                Area = s.Area,
                LegacyId = s.LegacyPersonId ?? 0,
                AllowFreightPayment = s.AllowFreightPayment
            }).ToList();

        return new PagedResultDto<ShipperSourceDto>
        {
            Data = dtos,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// The shipper lookup is inside the try, so an unknown shipper id is logged as an error before
    /// the exception propagates. The legacy id from the input is stored as given.
    /// </summary>
    public async Task CreateSourceAsync(int shipperId, CreateUpdateShipperSourceDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ثبت منبع جدید برای صاحب بار {ShipperId}", shipperId);
        try
        {
            var shipper = await _dbContext.Shippers.Include(s => s.Person).FirstOrDefaultAsync(s => s.Id == shipperId, cancellationToken);
            if (shipper == null) throw new Exception("صاحب بار یافت نشد.");

            var newLegacyId = input.LegacyId;

            _dbContext.ShipperSources.Add(new ShipperSource
            {
                ShipperId = shipperId,
                Title = input.Title.ToPersianString(),
                Area = input.Area,
                LegacyPersonId = newLegacyId,
                AllowFreightPayment = input.AllowFreightPayment
            });

            await _dbContext.SaveChangesAsync(cancellationToken);
            
            _logger.LogInformation("منبع {SourceTitle} برای صاحب بار {ShipperId} با شناسه لگسی {LegacyId} ثبت شد.", input.Title, shipperId, newLegacyId);
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Shippers");
            // The event is published for the owning person, so its source list includes the new
            // source.
            await PublishPersonUpdateAsync(shipper.Person.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در ثبت منبع جدید برای صاحب بار {ShipperId}", shipperId);
            throw;
        }
    }

    /// <summary>
    /// Title, area and the freight flag are always overwritten. LegacyPersonId changes only for a
    /// positive, different value: with a stored 15 and input 0 it stays 15, so this path cannot
    /// clear it.
    /// </summary>
    public async Task UpdateSourceAsync(int sourceId, CreateUpdateShipperSourceDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ویرایش منبع با شناسه {SourceId}", sourceId);
        var source = await _dbContext.ShipperSources.Include(s => s.Shipper).FirstOrDefaultAsync(s => s.Id == sourceId, cancellationToken);
        if (source != null)
        {
            try
            {
                source.Title = input.Title.ToPersianString();
                source.Area = input.Area;
                source.AllowFreightPayment = input.AllowFreightPayment;

                if (input.LegacyId > 0 && source.LegacyPersonId != input.LegacyId)
                {
                    source.LegacyPersonId = input.LegacyId;
                }
                
                // Clears IsSyncedToLegacy on the source on every edit, even when no value changed.
                source.IsSyncedToLegacy = false;

                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("اطلاعات منبع {SourceId} با موفقیت ویرایش شد.", sourceId);
                await _appNotificationService.SendToAllAsync("LookupDataChanged", "Shippers");
                // Shipper is included in the lookup above, and the event goes out only when it is
                // present.
                if (source.Shipper != null)
                {
                    await PublishPersonUpdateAsync(source.Shipper.PersonId, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در ویرایش اطلاعات منبع {SourceId}", sourceId);
                throw;
            }
        }
        else
        {
            _logger.LogWarning("ویرایش منبع لغو شد: منبع {SourceId} یافت نشد.", sourceId);
        }
    }

    /// <summary>
    /// Refused when any cargo reception references this source; the check runs before the lookup.
    /// </summary>
    public async Task DeleteSourceAsync(int sourceId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست حذف منبع با شناسه {SourceId}", sourceId);
        
        var hasCargo = await _dbContext.CargoReceptions.AnyAsync(r => r.SourceId == sourceId, cancellationToken);

        if (hasCargo)
        {
            throw new Exception("این منبع دارای سابقه پذیرش بار است و قابل حذف نمی‌باشد.");
        }

        // FindAsync returns an instance the context already tracks without querying; otherwise it
        // loads by key.
        var source = await _dbContext.ShipperSources.FindAsync(new object[] { sourceId });
        if (source != null)
        {
            try
            {
                _dbContext.ShipperSources.Remove(source);
                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("منبع {SourceId} حذف شد.", sourceId);
                await _appNotificationService.SendToAllAsync("LookupDataChanged", "Shippers");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در حذف منبع {SourceId}", sourceId);
                throw;
            }
        }
        else
        {
            // An unknown source id is only logged, with no exception.
            _logger.LogWarning("حذف لغو شد: منبع {SourceId} یافت نشد.", sourceId);
        }
    }

    /// <summary>
    /// Pages the product links of one source with the same ids-then-rows scheme. The term matches
    /// the product name, and sorting accepts productlegacyid, productname, or otherwise Id.
    /// </summary>
    public async Task<PagedResultDto<ShipperSourceProductDto>> GetSourceProductsAsync(ShipperSourceProductFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.ShipperSourceProducts
            .Include(sp => sp.Product)
            .AsNoTracking()
            .Where(sp => sp.ShipperSourceId == filter.SourceId);

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            query = query.Where(sp => sp.Product.Name.Contains(filter.Term));
        }

        if (filter.ProductLegacyId.HasValue)
        {
            query = query.Where(sp => sp.Product.LegacyId == filter.ProductLegacyId.Value);
        }

        query = filter.SortBy?.ToLower() switch
        {
            "productlegacyid" => filter.SortDescending ? query.OrderByDescending(sp => sp.Product.LegacyId) : query.OrderBy(sp => sp.Product.LegacyId),
            "productname" => filter.SortDescending ? query.OrderByDescending(sp => sp.Product.Name) : query.OrderBy(sp => sp.Product.Name),
            _ => filter.SortDescending ? query.OrderByDescending(sp => sp.Id) : query.OrderBy(sp => sp.Id)
        };

        var ids = await query.Select(x => x.Id).ToListAsync(cancellationToken);
        var totalCount = ids.Count;
        var pagedIds = ids.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        if (!pagedIds.Any())
        {
            return new PagedResultDto<ShipperSourceProductDto> { TotalCount = totalCount, Page = filter.Page, PageSize = filter.PageSize };
        }

        var data = await _dbContext.ShipperSourceProducts
            .Include(sp => sp.Product)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        // A link whose product did not load shows an empty name and legacy id 0.
        var dtos = pagedIds.Join(data, id => id, r => r.Id, (id, r) => r)
            .Select(sp => new ShipperSourceProductDto
            {
                Id = sp.Id,
                ProductId = sp.ProductId,
                ProductName = sp.Product?.Name ?? "",
                ProductLegacyId = sp.Product?.LegacyId ?? 0
            }).ToList();

        return new PagedResultDto<ShipperSourceProductDto>
        {
            Data = dtos,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Adding a source-product pair that already exists does nothing and raises no error. The
    /// existence check and the insert are separate steps, and no broadcast is sent.
    /// </summary>
    public async Task AddSourceProductAsync(int sourceId, int productId, CancellationToken cancellationToken = default)
    {
        var exists = await _dbContext.ShipperSourceProducts
            .AnyAsync(sp => sp.ShipperSourceId == sourceId && sp.ProductId == productId, cancellationToken);

        if (!exists)
        {
            try
            {
                _dbContext.ShipperSourceProducts.Add(new ShipperSourceProduct
                {
                    ShipperSourceId = sourceId,
                    ProductId = productId
                });
                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("محصول {ProductId} به منبع {SourceId} اختصاص یافت.", productId, sourceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در اختصاص محصول {ProductId} به منبع {SourceId}", productId, sourceId);
                throw;
            }
        }
    }

    /// <summary>
    /// An unknown id is ignored with no log or exception. A successful removal sends no broadcast.
    /// </summary>
    public async Task RemoveSourceProductAsync(int sourceProductId, CancellationToken cancellationToken = default)
    {
        var record = await _dbContext.ShipperSourceProducts.FindAsync(new object[] { sourceProductId });
        if (record != null)
        {
            try
            {
                _dbContext.ShipperSourceProducts.Remove(record);
                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("ارتباط محصول-منبع با شناسه {SourceProductId} حذف شد.", sourceProductId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در حذف ارتباط محصول-منبع {SourceProductId}", sourceProductId);
                throw;
            }
        }
    }
}
