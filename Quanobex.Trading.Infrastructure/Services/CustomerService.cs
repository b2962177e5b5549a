/*
 * Manages customer records and the person rows behind them for the trading module, using an Entity
 * Framework context for all reads and writes. Listing and the related-shipper lookup both filter
 * and sort a query, load every matching key, cut one page from those keys in memory, and then
 * reload only that page's rows. Create, update and delete write the customer together with its
 * person. After a successful save they broadcast a "LookupDataChanged" notice, and create and
 * update also publish a person-updated integration event. Shipper-source links are kept so that
 * each source belongs to at most one customer, with at most one link per customer and source.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Customers;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// Each method saves its own changes on the injected context before doing any notification or
/// publishing, so callers need not call save themselves.
/// </summary>
public class CustomerService : ICustomerService
{
    private readonly TradingDbContext _dbContext;
    private readonly ISettingService _settingService;
    private readonly Quanobex.Trading.Application.Interfaces.ILegacyPersonSynchronizer _legacyPersonSynchronizer;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILogger<CustomerService> _logger;
    /// <summary>
    /// Used only by PublishPersonUpdateAsync to send the person snapshot once a create or update is
    /// saved.
    /// </summary>
    private readonly Quanobex.Shared.Kernel.Events.IEventPublisher _eventPublisher;

    public CustomerService(
        TradingDbContext dbContext,
        ISettingService settingService,
        Quanobex.Trading.Application.Interfaces.ILegacyPersonSynchronizer legacyPersonSynchronizer,
        IAppNotificationService appNotificationService,
        ILogger<CustomerService> logger,
        Quanobex.Shared.Kernel.Events.IEventPublisher eventPublisher)
    {
        _dbContext = dbContext;
        _settingService = settingService;
        _legacyPersonSynchronizer = legacyPersonSynchronizer;
        _appNotificationService = appNotificationService;
        _logger = logger;
        _eventPublisher = eventPublisher;
    }

    /// <summary>
    /// Reloads the person from the database instead of using the entity just saved, so the event
    /// reflects what was committed, including roles and shipper sources this service does not edit.
    /// If no person has the id it returns without publishing.
    /// </summary>
    private async Task PublishPersonUpdateAsync(int personId, CancellationToken ct = default)
    {
        var person = await _dbContext.Persons
            .Include(p => p.CustomerRole)
            .Include(p => p.DriverRole)
            .Include(p => p.ShipperRole)!.ThenInclude(s => s.Sources)
            .FirstOrDefaultAsync(p => p.Id == personId, ct);

        if (person is null) return;

        // Roles are added in a fixed order and comma-joined, so a person who is a customer and a
        // driver yields "Customer,Driver".
        var roles = new List<string>();
        if (person.CustomerRole != null) roles.Add("Customer");
        if (person.ShipperRole != null) roles.Add("Shipper");
        if (person.DriverRole != null) roles.Add("Driver");

        var sources = new List<Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent.SourceDto>();
        // Soft-deleted sources are left out, and a source with no legacy person id is sent with
        // LegacyId 0.
        if (person.ShipperRole?.Sources != null)
        {
            sources = person.ShipperRole.Sources
                .Where(s => !s.IsDeleted)
                .Select(s => new Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent.SourceDto
                {
                    SourceId = s.Id,
                    LegacyId = s.LegacyPersonId ?? 0,
                    Title = s.Title
                }).ToList();
        }

        var evt = new Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent
        {
            PersonId = person.Id,
            LegacyId = person.LegacyId,
            FullName = person.FullName,
            Mobile = person.Mobile,
            NationalCode = person.NationalCode,
            Roles = string.Join(",", roles),
            Sources = sources
        };

        await _eventPublisher.PublishAsync(evt);
    }

    /// <summary>
    /// Loads every matching id in one query, pages those ids in memory, and then loads the rows for
    /// the current page only. TotalCount is the full match count, not the page size.
    /// </summary>
    public async Task<PagedResultDto<CustomerListDto>> GetPagedListAsync(
        CustomerFilterDto filter,
        CancellationToken cancellationToken = default)
    {
        // ۱. خواندن تنظیمات لحظه‌ای الزامات ثبت‌نام از دیتابیس
        var reqSettings = await _settingService.GetValueAsync(
            "Customer.ProfileRequirements",
            new ProfileRequirementSettings(),
            cancellationToken);

        // Person is joined so the term, legacy id, incompleteness and sort predicates can read
        // person columns.
        var query = _dbContext.Customers
            .AsNoTracking()
            .Include(c => c.Person)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            // Term is matched as a substring against the full name, the mobile, the alias and the
            // national code. A null alias or national code simply does not match.
            query = query.Where(c =>
                c.Person.FullName.Contains(filter.Term) ||
                c.Person.Mobile.Contains(filter.Term) ||
                (c.Alias != null && c.Alias.Contains(filter.Term)) ||
                (c.Person.NationalCode != null && c.Person.NationalCode.Contains(filter.Term)));
        }

        if (filter.LegacyId.HasValue)
        {
            query = query.Where(c => c.Person.LegacyId == filter.LegacyId.Value);
        }

        if (filter.CategoryIds != null && filter.CategoryIds.Any())
        {
            // Category id 0 stands for "no category" and is removed from the id list. For example,
            // [0, 3, 5] gives validIds [3, 5] and keeps uncategorised customers plus categories 3
            // and 5. [3] keeps only category 3, and [0] alone keeps only uncategorised customers.
            var validIds = filter.CategoryIds.Where(c => c > 0).ToList();
            if (filter.CategoryIds.Contains(0))
            {
                // اگر گزینه "بدون دسته" (0) علامت‌زده شد، رکوردهای بدون دسته یا با دسته انتخاب شده را برگردان
                query = query.Where(c => !c.CategoryId.HasValue || validIds.Contains(c.CategoryId.Value));
            }
            else
            {
                query = query.Where(c => c.CategoryId.HasValue && validIds.Contains(c.CategoryId.Value));
            }
        }

        if (filter.Types != null && filter.Types.Any())
        {
            // Raw integers are cast to CustomerType without range checks, so an undefined value
            // just matches nothing.
            var typeEnums = filter.Types.Select(c => (CustomerType)c).ToList();
            query = query.Where(c => typeEnums.Contains(c.Type));
        }

        // Only a true value filters. False and null both leave the query unchanged, so there is no
        // "complete only" option.
        if (filter.IsIncompleteOnly.HasValue)
        {
            if (filter.IsIncompleteOnly.Value)
            {
                // A customer is incomplete when its name is blank or any requirement switched on
                // in settings is missing. This must stay in step with the IsIncomplete calculation
                // further down, or the filter and the flag will disagree.
                query = query.Where(c =>
                    string.IsNullOrWhiteSpace(c.Person.FullName) ||
                    (reqSettings.RequireMobile && string.IsNullOrWhiteSpace(c.Person.Mobile)) ||
                    (reqSettings.RequireNationalCode && string.IsNullOrWhiteSpace(c.Person.NationalCode)) ||
                    (reqSettings.RequireBirthDate && c.Person.BirthDate == null) ||
                    (reqSettings.RequireBankAccount && !c.Person.BankAccounts.Any())
                );
            }
        }

        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // The sort key is matched case-insensitively. Any unknown key falls back to Id, and a
            // customer with no category sorts as an empty title.
            query = filter.SortBy.ToLower() switch
            {
                "legacyid" => filter.SortDescending ? query.OrderByDescending(c => c.Person.LegacyId) : query.OrderBy(c => c.Person.LegacyId),
                "fullname" => filter.SortDescending ? query.OrderByDescending(c => c.Person.FullName) : query.OrderBy(c => c.Person.FullName),
                "alias" => filter.SortDescending ? query.OrderByDescending(c => c.Alias) : query.OrderBy(c => c.Alias),
                "category" => filter.SortDescending ? query.OrderByDescending(c => c.Category != null ? c.Category.Title : "") : query.OrderBy(c => c.Category != null ? c.Category.Title : ""),
                "type" => filter.SortDescending ? query.OrderByDescending(c => c.Type) : query.OrderBy(c => c.Type),
                _ => filter.SortDescending ? query.OrderByDescending(c => c.Id) : query.OrderBy(c => c.Id)
            };
        }
        else
        {
            // Without a sort key, the newest ids come first.
            query = query.OrderByDescending(c => c.Id);
        }

        // ۱. دریافت فقط شناسه‌های رکوردها برای محاسبه تعداد بدون بارگذاری داده‌های سنگین
        var matchingIds = await query
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);

        // matchingIds already follows the chosen order, so paging it keeps that order. With Page 3
        // and PageSize 20 it skips 40 ids and takes the next 20.
        int totalCount = matchingIds.Count;

        var pagedIds = matchingIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // An empty page returns the total and paging values but leaves Data unset.
        if (!pagedIds.Any())
        {
            return new PagedResultDto<CustomerListDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // ۲. بارگذاری جزئیات رکوردهای صفحه جاری بدون اینکلود تکراری موجودیت‌های یکسان
        var pagedRecords = await _dbContext.Customers
            .AsSplitQuery()
            .Include(c => c.Category)
            .Include(c => c.Person)
                .ThenInclude(p => p.BankAccounts)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        // The Contains query returns rows in no set order, so joining from pagedIds puts the rows
        // back in the sorted page order. An id whose row vanished between the two queries is
        // dropped.
        var items = pagedIds
            .Join(pagedRecords, id => id, r => r.Id, (id, r) => r)
            .Select(c => new CustomerListDto
            {
                Id = c.Id,
                PersonId = c.PersonId,
                FullName = c.Person.FullName,
                Alias = c.Alias,
                Mobile = c.Person.Mobile,
                NationalCode = c.Person.NationalCode,
                LegacyId = c.Person.LegacyId,
                BirthDate = c.Person.BirthDate,
                CategoryId = c.CategoryId,
                CategoryName = c.Category?.Title,
                Type = c.Type,
                IsIncomplete = string.IsNullOrWhiteSpace(c.Person.FullName) ||
                               (reqSettings.RequireMobile && string.IsNullOrWhiteSpace(c.Person.Mobile)) ||
                               (reqSettings.RequireNationalCode && string.IsNullOrWhiteSpace(c.Person.NationalCode)) ||
                               (reqSettings.RequireBirthDate && c.Person.BirthDate == null) ||
                               (reqSettings.RequireBankAccount && !c.Person.BankAccounts.Any())
            }).ToList();

        return new PagedResultDto<CustomerListDto>
        {
            Data = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Returns the editable fields only, without the id. A missing customer is logged and raised as
    /// a plain Exception.
    /// </summary>
    public async Task<CreateUpdateCustomerDto> GetByIdAsync(
        int id,
        CancellationToken cancellationToken = default)
    {
        var customer = await _dbContext.Customers
            .Include(c => c.Person)
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (customer == null)
        {
            _logger.LogWarning("مشتری با شناسه {CustomerId} یافت نشد.", id);
            throw new Exception("مشتری یافت نشد.");
        }

        return new CreateUpdateCustomerDto
        {
            FullName = customer.Person.FullName,
            Alias = customer.Alias,
            Mobile = customer.Person.Mobile,
            NationalCode = customer.Person.NationalCode,
            Address = customer.Person.Address,
            LegacyId = customer.Person.LegacyId,
            BirthDate = customer.Person.BirthDate,
            CategoryId = customer.CategoryId,
            Type = customer.Type
        };
    }

    /// <summary>
    /// Alias, name and address go through ToPersianString, while mobile and national code are
    /// stored as given. The customer and its new person are inserted by one save.
    /// </summary>
    public async Task<int> CreateAsync(CreateUpdateCustomerDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ثبت مشتری جدید با نام {CustomerName}", input.FullName);

        try
        {
            var customer = new Customer
            {
                Alias = input.Alias?.ToPersianString(),
                CategoryId = input.CategoryId,
                Type = input.Type,
                Person = new Person
                {
                    FullName = input.FullName.ToPersianString(),
                    Mobile = input.Mobile,
                    NationalCode = input.NationalCode,
                    Address = input.Address?.ToPersianString(),
                    LegacyId = input.LegacyId,
                    BirthDate = input.BirthDate
                }
            };

            _dbContext.Customers.Add(customer);
            // After this save the generated customer and person ids are filled in, and the lines
            // below use them.
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("مشتری جدید با شناسه {CustomerId} با موفقیت در سیستم ثبت شد.", customer.Id);

            // These run after the commit. If either fails, the catch logs and rethrows even though
            // the customer is already stored.
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Customers");
            await PublishPersonUpdateAsync(customer.Person.Id, cancellationToken);


            return customer.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان ثبت مشتری جدید {CustomerName}", input.FullName);
            throw;
        }
    }

    /// <summary>
    /// The not-found check sits outside the try, so it is logged as a warning rather than an error.
    /// LegacyId from the input is not written back.
    /// </summary>
    public async Task UpdateAsync(int id, CreateUpdateCustomerDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست ویرایش مشتری با شناسه {CustomerId}", id);

        var customer = await _dbContext.Customers
            .Include(c => c.Person)
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (customer == null)
        {
            _logger.LogWarning("ویرایش لغو شد: مشتری با شناسه {CustomerId} یافت نشد.", id);
            throw new Exception("مشتری یافت نشد.");
        }

        try
        {
            customer.Alias = input.Alias?.ToPersianString();
            customer.Person.FullName = input.FullName.ToPersianString();
            customer.Person.Mobile = input.Mobile;
            customer.Person.NationalCode = input.NationalCode;
            customer.Person.Address = input.Address?.ToPersianString();
            customer.Person.BirthDate = input.BirthDate;
            // Clearing this flag marks the person as not yet synced to the legacy side after every
            // edit, whether or not a field actually changed.
            customer.Person.IsSyncedToLegacy = false;
            customer.CategoryId = input.CategoryId;
            customer.Type = input.Type;

            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("اطلاعات مشتری {CustomerId} با موفقیت ویرایش شد.", id);
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "Customers");
            await PublishPersonUpdateAsync(customer.Person.Id, cancellationToken);
        }

        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان ویرایش اطلاعات مشتری {CustomerId}", id);
            throw;
        }
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست حذف مشتری با شناسه {CustomerId}", id);

        // Any sales invoice for the customer blocks deletion before anything is loaded or removed.
        var hasInvoices = await _dbContext.SalesInvoices.AnyAsync(x => x.CustomerId == id, cancellationToken);
        if (hasInvoices)
        {
            throw new Exception("این مشتری دارای فاکتور فروش است و قابل حذف نمی‌باشد.");
        }

        // The shipper and driver roles are loaded only to decide whether the shared person row can
        // be removed too.
        var customer = await _dbContext.Customers
            .Include(c => c.Person).ThenInclude(p => p.ShipperRole)
            .Include(c => c.Person).ThenInclude(p => p.DriverRole)
            .FirstOrDefaultAsync(c => c.Id == id, cancellationToken);

        if (customer != null)
        {
            try
            {
                var person = customer.Person;
                _dbContext.Customers.Remove(customer);

                // حذف شخص در صورتی که نقش دیگری نداشته باشد
                if (person.ShipperRole == null && person.DriverRole == null)
                {
                    _dbContext.Persons.Remove(person);
                }

                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogInformation("مشتری {CustomerId} با موفقیت حذف شد.", id);
                await _appNotificationService.SendToAllAsync("LookupDataChanged", "Customers");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در زمان حذف مشتری {CustomerId}", id);
                throw;
            }
        }
        else
        {
            // Deleting a missing id is not an error. It only logs a warning and returns.
            _logger.LogWarning("حذف لغو شد: مشتری {CustomerId} یافت نشد.", id);
        }
    }

    public async Task ChangeCategoryAsync(int id, int? newCategoryId, CancellationToken cancellationToken = default)
    {
        // A missing id is silently ignored. This path sends no notification and publishes no
        // event.
        var customer = await _dbContext.Customers.FindAsync(new object?[] { id });
        if (customer != null)
        {
            customer.CategoryId = newCategoryId;
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("دسته‌بندی مشتری {CustomerId} به {CategoryId} تغییر یافت.", id, newCategoryId);
        }
    }

    public async Task ChangeTypeAsync(int id, CustomerType newType, CancellationToken cancellationToken = default)
    {
        // Like ChangeCategoryAsync, this does nothing when the id is not found and sends no
        // notification.
        var customer = await _dbContext.Customers.FindAsync(new object?[] { id });
        if (customer != null)
        {
            customer.Type = newType;
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("نوع مشتری {CustomerId} به {Type} تغییر یافت.", id, newType);
        }
    }

    // ─── گلخانه‌ها و مراکز بار مرتبط با پشتیبانی فیلتر و صفحه‌بندی سراسری ───
    public async Task<PagedResultDto<CustomerShipperDto>> GetRelatedShippersAsync(
        CustomerShipperFilterDto filter,
        CancellationToken cancellationToken = default)
    {
        // Lists the shipper sources linked to one customer, narrowed by group, title term and
        // legacy person id.
        var query = _dbContext.CustomerShippers
            .Include(cs => cs.ShipperSource)
            .Where(cs => cs.CustomerId == filter.CustomerId)
            .AsNoTracking();

        if (filter.GroupId.HasValue)
        {
            query = query.Where(cs => cs.GroupId == filter.GroupId.Value);
        }

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            query = query.Where(cs => cs.ShipperSource.Title.Contains(filter.Term));
        }

        if (filter.LegacyId.HasValue)
        {
            query = query.Where(cs => cs.ShipperSource.LegacyPersonId == filter.LegacyId.Value);
        }

        // سورت‌بندی پیش‌فرض
        query = filter.SortDescending
            ? query.OrderByDescending(cs => cs.GroupId).ThenBy(cs => cs.ShipperSourceId)
            : query.OrderBy(cs => cs.GroupId).ThenBy(cs => cs.ShipperSourceId);

        // ۱. دریافت شناسه‌ها جهت پیجینگ بدون بارگذاری سنگین رکوردها
        var matchingSourceIds = await query
            .Select(cs => cs.ShipperSourceId)
            .ToListAsync(cancellationToken);

        // Paging works on ShipperSourceId, which is unique within one customer because
        // AssignShipperAsync keeps one link per customer and source.
        int totalCount = matchingSourceIds.Count;

        var pagedSourceIds = matchingSourceIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        if (!pagedSourceIds.Any())
        {
            return new PagedResultDto<CustomerShipperDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // ۲. بارگذاری رکوردهای جفتی صفحه جاری
        var pagedRecords = await _dbContext.CustomerShippers
            .Include(cs => cs.ShipperSource)
            .Where(cs => cs.CustomerId == filter.CustomerId && pagedSourceIds.Contains(cs.ShipperSourceId))
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // The join restores the sorted page order, and a source without a legacy person id is
        // shown with LegacyId 0.
        var items = pagedSourceIds
            .Join(pagedRecords, id => id, r => r.ShipperSourceId, (id, r) => r)
            .Select(cs => new CustomerShipperDto
            {
                SourceId = cs.ShipperSourceId,
                SourceName = cs.ShipperSource.Title,
                LegacyId = cs.ShipperSource.LegacyPersonId ?? 0,
                GroupId = cs.GroupId
            }).ToList();

        return new PagedResultDto<CustomerShipperDto>
        {
            Data = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// First refuses a source that is already linked to a different customer, then either updates
    /// the group on this customer's existing link or adds a new link.
    /// </summary>
    public async Task AssignShipperAsync(int customerId, AssignCustomerShipperDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست اختصاص منبع بار {SourceId} به مشتری {CustomerId}", input.ShipperSourceId, customerId);

        // The check and the write below are separate queries inside one call.
        var existing = await _dbContext.CustomerShippers
            .FirstOrDefaultAsync(cs => cs.ShipperSourceId == input.ShipperSourceId && cs.CustomerId != customerId, cancellationToken);

        if (existing != null)
        {
            _logger.LogWarning("اختصاص لغو شد: منبع بار {SourceId} قبلاً به مشتری {OtherCustomerId} اختصاص داده شده است.", input.ShipperSourceId, existing.CustomerId);
            throw new Exception("این گلخانه / منبع قبلاً به مشتری دیگری اختصاص داده شده است.");
        }

        try
        {
            var customerShipper = await _dbContext.CustomerShippers
                .FirstOrDefaultAsync(cs => cs.CustomerId == customerId && cs.ShipperSourceId == input.ShipperSourceId, cancellationToken);

            // An existing link only has its group changed, so calling this again never duplicates
            // a pair.
            if (customerShipper != null)
            {
                customerShipper.GroupId = input.GroupId;
            }
            else
            {
                _dbContext.CustomerShippers.Add(new CustomerShipper
                {
                    CustomerId = customerId,
                    ShipperSourceId = input.ShipperSourceId,
                    GroupId = input.GroupId
                });
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("منبع بار {SourceId} با موفقیت به مشتری {CustomerId} اختصاص یافت.", input.ShipperSourceId, customerId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان اختصاص منبع بار {SourceId} به مشتری {CustomerId}", input.ShipperSourceId, customerId);
            throw;
        }
    }

    /// <summary>
    /// Removes the link for the given customer and source. If there is no such link, the call does
    /// nothing.
    /// </summary>
    public async Task UnassignShipperAsync(int customerId, int shipperId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست حذف اختصاص منبع بار {SourceId} از مشتری {CustomerId}", shipperId, customerId);

        var link = await _dbContext.CustomerShippers
            .FirstOrDefaultAsync(x => x.CustomerId == customerId && x.ShipperSourceId == shipperId, cancellationToken);

        if (link != null)
        {
            try
            {
                _dbContext.CustomerShippers.Remove(link);
                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("ارتباط مشتری {CustomerId} با منبع بار {SourceId} حذف شد.", customerId, shipperId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در زمان حذف ارتباط مشتری {CustomerId} با منبع بار {SourceId}", customerId, shipperId);
                throw;
            }
        }
    }
}
