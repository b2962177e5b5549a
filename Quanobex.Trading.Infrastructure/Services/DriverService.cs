/*
 * Manages drivers and their freight-payment requests through the shared TradingDbContext. The
 * three paged list queries work the same way: they load every matching id in sort order, slice one
 * page in memory, load full rows for those ids, and join back to the id list to restore the order.
 * Driver writes save first and then broadcast a "LookupDataChanged"/"Drivers" notice. Create and
 * update also publish a person integration event. A freight-payment request moves from New (draft)
 * to Submitted, then to Approved or ApprovedWithoutPayment, and from Approved to Paid. A New draft
 * can instead become Canceled, either when it expires or through SaveFreightPaymentAsync. A
 * driver's unexpired temporary shipper list takes the place of their permanent shipper links until
 * it expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Services;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Drivers;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// Every method uses the one injected dbContext, so each SaveChangesAsync commits whatever that
/// context tracks at that moment, including entities loaded by earlier calls on the same instance.
/// </summary>
public class DriverService(
    TradingDbContext dbContext,
    Quanobex.Shared.Application.Interfaces.ISmsService smsService,
    Quanobex.Shared.Kernel.Interfaces.IGlobalSettingService globalSettingService,
    ITradingLocationResolver locationResolver,
    ITradingSettingsService tradingSettingsService,
    ILegacyPersonSynchronizer legacyPersonSynchronizer,
    ISettingService settingService,
    IAppNotificationService appNotificationService,
    ILogger<DriverService> logger,
    Quanobex.Shared.Kernel.Events.IEventPublisher eventPublisher) : IDriverService
{
    /// <summary>
    /// Sends the person's saved state out as a PersonUpdatedIntegrationEvent. Roles are joined in a
    /// fixed order: a person with customer and driver roles gets "Customer,Driver". Create and
    /// update call this only after SaveChangesAsync, so the person id exists. If the person is not
    /// found, nothing is published.
    /// </summary>
    private async Task PublishPersonUpdateAsync(int personId, CancellationToken ct = default)
    {
        // Create and update do not load the customer role, the shipper role or its sources, so
        // this query loads them before the roles and sources are read.
        var person = await dbContext.Persons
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

        var sources = new List<Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent.SourceDto>();
        // Sources stay an empty list unless the person has a shipper role with a loaded Sources
        // collection. Sources with IsDeleted set are skipped, and a missing LegacyPersonId is sent
        // as 0.
        if (person.ShipperRole != null && person.ShipperRole.Sources != null)
        {
            sources = person.ShipperRole.Sources.Where(s => !s.IsDeleted).Select(s => new Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent.SourceDto
            {
                SourceId = s.Id,
                LegacyId = s.LegacyPersonId ?? 0,
                Title = s.Title
            }).ToList();
        }

        var integrationEvent = new Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent
        {
            PersonId = person.Id,
            LegacyId = person.LegacyId,
            FullName = person.FullName,
            Mobile = person.Mobile,
            NationalCode = person.NationalCode,
            Roles = string.Join(",", roles),
            Sources = sources
        };

        // The cancellation token is not passed to PublishAsync, so cancelling has no effect once
        // this point is reached.
        await eventPublisher.PublishAsync(integrationEvent);
    }
    /// <summary>
    /// Builds one filtered, sorted page of drivers and flags each row as incomplete or not, using
    /// the same profile rules as the incomplete-only filter.
    /// </summary>
    public async Task<PagedResultDto<DriverListDto>> GetPagedListAsync(DriverFilterDto filter, CancellationToken cancellationToken = default)
    {
        // If "Driver.ProfileRequirements" is not set, a default ProfileRequirementSettings is
        // used. The one instance feeds both the SQL filter and the per-row IsIncomplete flag, so
        // the two always apply the same rules.
        var reqSettings = await settingService.GetValueAsync("Driver.ProfileRequirements", new ProfileRequirementSettings(), cancellationToken);

        // Only ids are selected from this query, so its Include calls do not change the id list or
        // the count.
        var query = dbContext.Drivers
            .AsNoTracking()
            .Include(d => d.Person)
            .Include(d => d.DefaultVehicles)
            .AsQueryable();

        // Term, Mobile, NationalCode and PlateNumber filter by substring through Contains. Case
        // handling follows the database collation. The plate filter matches if any default
        // vehicle's plate contains the text.
        if (!string.IsNullOrWhiteSpace(filter.Term))
            query = query.Where(d => d.Person.FullName.Contains(filter.Term));

        if (!string.IsNullOrWhiteSpace(filter.Mobile))
            query = query.Where(d => d.Person.Mobile.Contains(filter.Mobile));

        if (!string.IsNullOrWhiteSpace(filter.NationalCode))
            query = query.Where(d => d.Person.NationalCode != null && d.Person.NationalCode.Contains(filter.NationalCode));

        if (!string.IsNullOrWhiteSpace(filter.PlateNumber))
            query = query.Where(d => d.DefaultVehicles.Any(v => v.PlateNumber.Contains(filter.PlateNumber)));

        if (filter.LegacyId.HasValue)
            query = query.Where(d => d.Person.LegacyId == filter.LegacyId.Value);

        if (filter.AllowFreightPayment.HasValue)
            query = query.Where(d => d.AllowFreightPayment == filter.AllowFreightPayment.Value);

        // The filter applies only when the value is true; null and false both leave the query
        // unfiltered. A blank full name always counts as incomplete. Each other field counts only
        // when its Require flag is on.
        if (filter.IsIncompleteOnly.HasValue && filter.IsIncompleteOnly.Value)
        {
            // This rule must stay identical to the in-memory IsIncomplete rule further down.
            // Otherwise a driver could pass the incomplete-only filter and still show IsIncomplete
            // as false.
            query = query.Where(d => 
                string.IsNullOrWhiteSpace(d.Person.FullName)
                || (reqSettings.RequireMobile && string.IsNullOrWhiteSpace(d.Person.Mobile))
                || (reqSettings.RequireNationalCode && string.IsNullOrWhiteSpace(d.Person.NationalCode))
                || (reqSettings.RequireBirthDate && d.Person.BirthDate == null)
                || (reqSettings.RequireBankAccount && !d.Person.BankAccounts.Any())
                || (reqSettings.RequireVehicle && !d.DefaultVehicles.Any()));
        }

        // A null list counts as empty and blank entries are dropped. If nothing is left, the
        // traffic filter is skipped entirely.
        var trafficTypes = (filter.TrafficTypes ?? new List<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();
        if (trafficTypes.Any())
        {
            // The tokens are compared exactly, so "Incoming" does not match. If the list holds
            // only unknown tokens, all three flags are false and the query returns no drivers.
            bool reqIncoming = trafficTypes.Contains("incoming");
            bool reqOutgoing = trafficTypes.Contains("outgoing");
            bool reqBoth = trafficTypes.Contains("both");
            
            // The three groups never overlap: incoming only, outgoing only, or both. For example,
            // ["incoming","both"] returns every driver with IsIncoming set. A driver with neither
            // flag never matches while this filter is active.
            query = query.Where(d => 
                (reqIncoming && d.IsIncoming && !d.IsOutgoing) ||
                (reqOutgoing && !d.IsIncoming && d.IsOutgoing) ||
                (reqBoth && d.IsIncoming && d.IsOutgoing));
        }

        // SortBy is lowercased, so matching ignores case. An unknown key sorts by Id in the
        // direction given by SortDescending. Without SortBy, the list sorts by Id descending. The
        // "platenumber" key sorts by the first default vehicle the database returns.
        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            query = filter.SortBy.ToLower() switch
            {
                "legacyid" => filter.SortDescending ? query.OrderByDescending(d => d.Person.LegacyId) : query.OrderBy(d => d.Person.LegacyId),
                "fullname" => filter.SortDescending ? query.OrderByDescending(d => d.Person.FullName) : query.OrderBy(d => d.Person.FullName),
                "mobile" => filter.SortDescending ? query.OrderByDescending(d => d.Person.Mobile) : query.OrderBy(d => d.Person.Mobile),
                "nationalcode" => filter.SortDescending ? query.OrderByDescending(d => d.Person.NationalCode) : query.OrderBy(d => d.Person.NationalCode),
                "platenumber" => filter.SortDescending ? query.OrderByDescending(d => d.DefaultVehicles.FirstOrDefault()!.PlateNumber) : query.OrderBy(d => d.DefaultVehicles.FirstOrDefault()!.PlateNumber),
                "allowfreightpayment" => filter.SortDescending ? query.OrderByDescending(d => d.AllowFreightPayment) : query.OrderBy(d => d.AllowFreightPayment),
                _ => filter.SortDescending ? query.OrderByDescending(d => d.Id) : query.OrderBy(d => d.Id)
            };
        }
        else
        {
            query = query.OrderByDescending(d => d.Id);
        }

        // Every matching id is loaded into memory so the count and the page come from the same
        // list. Page 3 with PageSize 20 skips 40 ids and takes 20. A Page of 0 or less gives a
        // skip of zero or less, which LINQ to Objects treats as 0, so the first page is returned.
        var orderedIds = await query.Select(x => x.Id).ToListAsync(cancellationToken);
        var totalCount = orderedIds.Count;

        var pagedIds = orderedIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // An empty page returns the true total count with Data left at the DTO's default. The
        // second query is skipped.
        if (!pagedIds.Any())
        {
            return new PagedResultDto<DriverListDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // AsSplitQuery loads BankAccounts and DefaultVehicles in separate SQL statements, so the
        // two collections do not multiply each other's rows. BankAccounts is included here because
        // IsIncomplete checks it.
        var rows = await dbContext.Drivers
            .AsNoTracking()
            .AsSplitQuery()
            .Include(d => d.Person)
                .ThenInclude(p => p.BankAccounts)
            .Include(d => d.DefaultVehicles)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        // The Contains query does not keep order, so the rows are joined back in pagedIds order. A
        // driver deleted between the two queries drops out, and the page can be shorter than
        // PageSize while TotalCount stays the same.
        var items = pagedIds
            .Join(rows, id => id, r => r.Id, (id, r) => r)
            .Select(d =>
            {
                var dto = new DriverListDto
                {
                    Id = d.Id,
                    PersonId = d.PersonId,
                    FullName = d.Person.FullName,
                    Mobile = d.Person.Mobile,
                    NationalCode = d.Person.NationalCode,
                    LegacyId = d.Person.LegacyId,
                    PlateNumber = d.DefaultVehicles.FirstOrDefault()?.PlateNumber,
                    IsIncoming = d.IsIncoming,
                    IsOutgoing = d.IsOutgoing,
                    AllowFreightPayment = d.AllowFreightPayment
                };

                // This is the in-memory version of the incomplete-only SQL filter above and uses
                // the same reqSettings.
                dto.IsIncomplete = string.IsNullOrWhiteSpace(d.Person.FullName)
                                   || (reqSettings.RequireMobile && string.IsNullOrWhiteSpace(d.Person.Mobile))
                                   || (reqSettings.RequireNationalCode && string.IsNullOrWhiteSpace(d.Person.NationalCode))
                                   || (reqSettings.RequireBirthDate && d.Person.BirthDate == null)
                                   || (reqSettings.RequireBankAccount && !d.Person.BankAccounts.Any())
                                   || (reqSettings.RequireVehicle && !d.DefaultVehicles.Any());

                return dto;
            }).ToList();

        return new PagedResultDto<DriverListDto>
        {
            Data = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Returns the edit form for a driver in the same DTO shape that CreateAsync and UpdateAsync
    /// accept. A missing id logs a warning and throws a plain Exception. Only the first loaded
    /// default vehicle's plate and type are filled in.
    /// </summary>
    public async Task<CreateUpdateDriverDto> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var driver = await dbContext.Drivers
            .Include(d => d.Person)
            .Include(d => d.DefaultVehicles)
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

        if (driver == null)
        {
            logger.LogWarning("راننده با شناسه {DriverId} یافت نشد.", id);
            throw new Exception("راننده یافت نشد.");
        }

        var vehicle = driver.DefaultVehicles.FirstOrDefault();

        return new CreateUpdateDriverDto
        {
            PersonId = driver.PersonId,
            FullName = driver.Person.FullName,
            Mobile = driver.Person.Mobile,
            NationalCode = driver.Person.NationalCode,
            LegacyId = driver.Person.LegacyId,
            PlateNumber = vehicle?.PlateNumber,
            VehicleTypeId = vehicle?.VehicleTypeId,
            IsIncoming = driver.IsIncoming,
            IsOutgoing = driver.IsOutgoing,
            AllowFreightPayment = driver.AllowFreightPayment

        };
    }

    /// <summary>
    /// Creates the Person and Driver together and, when a plate is given, a default Vehicle, all in
    /// one SaveChangesAsync. FullName is stored after ToPersianString. Any failure is logged with
    /// the name and rethrown.
    /// </summary>
    public async Task<int> CreateAsync(CreateUpdateDriverDto input, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("درخواست ثبت راننده جدید: {FullName}", input.FullName);
        try
        {
            var person = new Person
            {
                FullName = input.FullName.ToPersianString(),
                Mobile = input.Mobile,
                NationalCode = input.NationalCode,
                LegacyId = input.LegacyId
            };

            var driver = new Driver
            {
                Person = person,
                IsIncoming = input.IsIncoming,
                IsOutgoing = input.IsOutgoing,
                AllowFreightPayment = input.AllowFreightPayment
            };

            // Adding the driver also adds the new Person through its navigation, so there is no
            // separate Persons.Add.
            dbContext.Drivers.Add(driver);

            // If plate number was provided, automatically create and link a Vehicle
            if (!string.IsNullOrWhiteSpace(input.PlateNumber))
            {
                // A VehicleTypeId of null, zero or less is stored as null, because a null nullable
                // int compared with > 0 is false. Linking through DefaultDriver lets EF fill the
                // foreign key when the graph is saved.
                var vehicle = new Vehicle
                {
                    PlateNumber = input.PlateNumber,
                    VehicleTypeId = input.VehicleTypeId > 0 ? input.VehicleTypeId : null,
                    DefaultDriver = driver // link to newly created driver
                };
                dbContext.Vehicles.Add(vehicle);
            }

            // After the save, driver.Id and driver.Person.Id hold the generated keys used below.
            // An exception from the notification or the event also reaches the catch block, but by
            // then the rows are already committed.
            await dbContext.SaveChangesAsync(cancellationToken);
            logger.LogInformation("راننده جدید با شناسه {DriverId} به همراه ماشین (در صورت وجود) در سیستم ثبت شد.", driver.Id);
            // Tells every recipient of SendToAllAsync that the Drivers lookup data changed.
            // UpdateAsync, DeleteAsync and MutePredictionAsync send the same notice.
            await appNotificationService.SendToAllAsync("LookupDataChanged", "Drivers");
            await PublishPersonUpdateAsync(driver.Person.Id, cancellationToken);
            return driver.Id;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "خطا در زمان ثبت راننده جدید {FullName}", input.FullName);
            throw;
        }
    }

    /// <summary>
    /// Overwrites the person's name, mobile and national code, and the driver's traffic and
    /// freight-payment flags. The LegacyId in the input is not applied. A missing driver is logged
    /// and throws before the try block.
    /// </summary>
    public async Task UpdateAsync(int id, CreateUpdateDriverDto input, CancellationToken cancellationToken = default)
    {
        logger.LogInformation("درخواست ویرایش راننده با شناسه {DriverId}", id);

        var driver = await dbContext.Drivers
            .Include(d => d.Person)
            .Include(d => d.DefaultVehicles)
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

        if (driver == null)
        {
            logger.LogWarning("ویرایش لغو شد: راننده {DriverId} یافت نشد.", id);
            throw new Exception("راننده یافت نشد.");
        }

        try
        {
            driver.Person.FullName = input.FullName.ToPersianString();
            driver.Person.Mobile = input.Mobile;
            driver.Person.NationalCode = input.NationalCode;
            // Only the Person's flag is reset here; the Driver has no such flag in this method.
            driver.Person.IsSyncedToLegacy = false; // Mark for legacy sync
            
            driver.IsIncoming = input.IsIncoming;
            driver.IsOutgoing = input.IsOutgoing;
            driver.AllowFreightPayment = input.AllowFreightPayment;

            // Handle Vehicle Update/Creation
            if (!string.IsNullOrWhiteSpace(input.PlateNumber))
            {
                // Only the first loaded default vehicle is updated; any other default vehicles
                // stay as they are. A blank plate skips this block, so an existing vehicle is
                // never cleared or removed here.
                var defaultVehicle = driver.DefaultVehicles.FirstOrDefault();
                if (defaultVehicle != null)
                {
                    defaultVehicle.PlateNumber = input.PlateNumber;
                    defaultVehicle.VehicleTypeId = input.VehicleTypeId > 0 ? input.VehicleTypeId : null;
                }
                else
                {
                    var newVehicle = new Vehicle
                    {
                        PlateNumber = input.PlateNumber,
                        VehicleTypeId = input.VehicleTypeId > 0 ? input.VehicleTypeId : null,
                        DefaultDriver = driver
                    };
                    dbContext.Vehicles.Add(newVehicle);
                }
            }

            await dbContext.SaveChangesAsync(cancellationToken);
            logger.LogInformation("اطلاعات راننده {DriverId} با موفقیت ویرایش شد.", id);
            await appNotificationService.SendToAllAsync("LookupDataChanged", "Drivers");
            await PublishPersonUpdateAsync(driver.Person.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "خطا در ویرایش راننده {DriverId}", id);
            throw;
        }
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        // The three history checks run before the driver is loaded. A driver with any cargo
        // manifest, dispatch or location transfer throws with a message, and nothing is removed.
        logger.LogInformation("درخواست حذف راننده با شناسه {DriverId}", id);

        // Constraint Checks
        var hasManifests = await dbContext.CargoManifests.AnyAsync(m => m.DriverId == id, cancellationToken);
        if (hasManifests) throw new Exception("این راننده دارای سابقه پذیرش بار است و قابل حذف نمی‌باشد.");

        var hasDispatches = await dbContext.CargoDispatches.AnyAsync(m => m.DriverId == id, cancellationToken);
        if (hasDispatches) throw new Exception("این راننده دارای سابقه ارسال بار است و قابل حذف نمی‌باشد.");

        var hasTransfers = await dbContext.LocationTransfers.AnyAsync(m => m.DriverId == id, cancellationToken);
        if (hasTransfers) throw new Exception("این راننده دارای سابقه جابجایی بار است و قابل حذف نمی‌باشد.");

        // Both role navigations are loaded so the code can decide whether the Person row should be
        // deleted along with the driver.
        var driver = await dbContext.Drivers
            .Include(d => d.Person)
                .ThenInclude(p => p.CustomerRole)
            .Include(d => d.Person)
                .ThenInclude(p => p.ShipperRole)
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);

        // A missing driver only logs a warning and returns normally, while GetByIdAsync and
        // UpdateAsync throw in the same case.
        if (driver != null)
        {
            try
            {
                var person = driver.Person;
                dbContext.Drivers.Remove(driver);
                
                // Check if Person has other roles
                if (person.CustomerRole == null && person.ShipperRole == null)
                {
                    dbContext.Persons.Remove(person);
                }
                
                await dbContext.SaveChangesAsync(cancellationToken);
                logger.LogInformation("راننده {DriverId} با موفقیت حذف شد.", id);
                await appNotificationService.SendToAllAsync("LookupDataChanged", "Drivers");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "خطا در زمان حذف راننده {DriverId}", id);
                throw;
            }
        }
        else
        {
            logger.LogWarning("حذف لغو شد: راننده {DriverId} یافت نشد.", id);
        }
    }

    /// <summary>
    /// Pages through the shipper sources permanently linked to filter.DriverId through
    /// DriverShippers. Term matches the source Title by substring, and LegacyId must match
    /// LegacyPersonId exactly.
    /// </summary>
    public async Task<PagedResultDto<DriverShipperDto>> GetRelatedShippersAsync(DriverShipperFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = dbContext.ShipperSources
            .Include(s => s.Shipper)
                .ThenInclude(sh => sh.Person)
            .Where(s => s.DriverShippers.Any(ds => ds.DriverId == filter.DriverId))
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            query = query.Where(s =>
                   s.Title.Contains(filter.Term));
        }

        if (filter.LegacyId.HasValue)
            query = query.Where(s => s.LegacyPersonId == filter.LegacyId.Value);

        // A null SortBy becomes null through ?. and falls to the discard arm, so the default order
        // is Id, ascending unless SortDescending is set.
        query = filter.SortBy?.ToLower() switch
        {
            "legacyid" => filter.SortDescending ? query.OrderByDescending(s => s.LegacyPersonId) : query.OrderBy(s => s.LegacyPersonId),
            "sourcename" => filter.SortDescending ? query.OrderByDescending(s => s.Title) : query.OrderBy(s => s.Title),
            _ => filter.SortDescending ? query.OrderByDescending(s => s.Id) : query.OrderBy(s => s.Id)
        };

        var orderedIds = await query.Select(x => x.Id).ToListAsync(cancellationToken);
        var totalCount = orderedIds.Count;

        var pagedIds = orderedIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        if (!pagedIds.Any())
        {
            return new PagedResultDto<DriverShipperDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // Only scalar source columns are mapped, so this page query needs no includes. A null
        // LegacyPersonId is sent as 0.
        var rows = await dbContext.ShipperSources
            .Where(s => pagedIds.Contains(s.Id))
            .ToListAsync(cancellationToken);

        var items = pagedIds
            .Join(rows, id => id, r => r.Id, (id, r) => r)
            .Select(s => new DriverShipperDto
            {
                SourceId = s.Id,
                SourceName = s.Title,
                AllowFreightPayment = s.AllowFreightPayment,
                LegacyId = s.LegacyPersonId ?? 0
            }).ToList();

        return new PagedResultDto<DriverShipperDto>
        {
            Data = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Returns without doing anything if the driver–source pair already exists. If the insert
    /// throws DbUpdateException, for example when a concurrent request added the same pair, the
    /// error is logged as a warning and not rethrown, so the caller sees success.
    /// </summary>
    public async Task AssignShipperAsync(int driverId, int shipperId, CancellationToken cancellationToken = default)
    {
        var exists = await dbContext.Set<DriverShipper>().AnyAsync(ds => ds.DriverId == driverId && ds.ShipperSourceId == shipperId, cancellationToken);
        if (!exists)
        {
            try
            {
                dbContext.Set<DriverShipper>().Add(new DriverShipper { DriverId = driverId, ShipperSourceId = shipperId });
                await dbContext.SaveChangesAsync(cancellationToken);
                logger.LogInformation("منبع {ShipperSourceId} به راننده {DriverId} متصل شد.", shipperId, driverId);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            {
                // Handling potential race conditions where the record might be inserted by another concurrent request
                logger.LogWarning(ex, "احتمالاً ارتباط منبع {ShipperSourceId} با راننده {DriverId} هم‌اکنون موجود است.", shipperId, driverId);
            }
        }
    }

    /// <summary>
    /// A pair that is not linked is a silent no-op. A failed removal is logged and rethrown.
    /// </summary>
    public async Task UnassignShipperAsync(int driverId, int shipperId, CancellationToken cancellationToken = default)
    {
        var record = await dbContext.Set<DriverShipper>().FirstOrDefaultAsync(x => x.DriverId == driverId && x.ShipperSourceId == shipperId, cancellationToken);
        if (record != null)
        {
            try
            {
                dbContext.Set<DriverShipper>().Remove(record);
                await dbContext.SaveChangesAsync(cancellationToken);
                logger.LogInformation("ارتباط منبع {ShipperSourceId} از راننده {DriverId} قطع شد.", shipperId, driverId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "خطا در قطع ارتباط منبع {ShipperSourceId} از راننده {DriverId}", shipperId, driverId);
                throw;
            }
        }
    }

    /// <summary>
    /// If the driver has any unexpired temporary entry, the temporary list is returned on its own,
    /// without the permanent links. An entry counts only while ExpireAt is strictly later than now.
    /// A list saved at 08:00 with 6 hours of validity is used until just before 14:00, and from
    /// 14:00 the permanent list is returned.
    /// </summary>
    public async Task<List<DriverShipperDto>> GetActiveShippersAsync(int driverId, CancellationToken cancellationToken = default)
    {
        var tempShippers = await dbContext.DriverTemporaryShippers
            .AsNoTracking()
            .Include(t => t.ShipperSource)
            .Where(t => t.DriverId == driverId && t.ExpireAt > TrueAppTime.TehranTime)
            .ToListAsync(cancellationToken);

        if (tempShippers.Any())
        {
            return tempShippers.Select(t => new DriverShipperDto
            {
                SourceId = t.ShipperSourceId,
                SourceName = t.ShipperSource.Title,
                LegacyId = t.ShipperSource.LegacyPersonId ?? 0,
                AllowFreightPayment = t.ShipperSource.AllowFreightPayment
            }).ToList();
        }

        // Fallback to permanent if no temporary list or it expired
        var permanent = await dbContext.Set<DriverShipper>()
            .AsNoTracking()
            .Include(ds => ds.ShipperSource)
            .Where(ds => ds.DriverId == driverId)
            .ToListAsync(cancellationToken);

        return permanent.Select(ds => new DriverShipperDto
        {
            SourceId = ds.ShipperSourceId,
            SourceName = ds.ShipperSource.Title,
            LegacyId = ds.ShipperSource.LegacyPersonId ?? 0,
            AllowFreightPayment = ds.ShipperSource.AllowFreightPayment
        }).ToList();
    }

    /// <summary>
    /// Replaces the driver's whole temporary list in one SaveChangesAsync. The old rows are
    /// removed, and the distinct new source ids are added with one shared ExpireAt. An empty id
    /// list only clears the list, so GetActiveShippersAsync falls back to the permanent links.
    /// </summary>
    public async Task SaveTemporaryShippersAsync(int driverId, SaveTemporaryShippersDto input, CancellationToken cancellationToken = default)
    {
        // The validity period is read from settings and defaults to 6 hours. If the current time
        // is 10:30 and the setting is 6, every new entry expires at 16:30.
        var expiryHours = await settingService.GetValueAsync("CargoReception.TemporaryListValidityHours", 6, cancellationToken);
        var expireAt = TrueAppTime.TehranTime.AddHours(expiryHours);

        // Clear old temporary lists
        var existingTemps = await dbContext.DriverTemporaryShippers
            .Where(t => t.DriverId == driverId)
            .ToListAsync(cancellationToken);
        if (existingTemps.Any())
        {
            dbContext.DriverTemporaryShippers.RemoveRange(existingTemps);
        }

        // Add new temporary list
        var newTemps = input.ShipperSourceIds.Distinct().Select(sourceId => new DriverTemporaryShipper
        {
            DriverId = driverId,
            ShipperSourceId = sourceId,
            ExpireAt = expireAt
        }).ToList();

        if (newTemps.Any())
        {
            dbContext.DriverTemporaryShippers.AddRange(newTemps);
        }

        try
        {
            await dbContext.SaveChangesAsync(cancellationToken);
            logger.LogInformation("لیست موقت صاحبان بار برای راننده {DriverId} تا ساعت {ExpireAt} تنظیم شد.", driverId, expireAt);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "خطا در تنظیم لیست موقت صاحبان بار برای راننده {DriverId}", driverId);
            throw;
        }
    }

    /// <summary>
    /// Deletes every temporary entry whose ExpireAt is at or before now, the same point at which
    /// GetActiveShippersAsync stops using it. Unlike most methods here, a failed save is logged and
    /// not rethrown.
    /// </summary>
    public async Task CleanupExpiredTemporaryShippersAsync(CancellationToken ct = default)
    {
        var expiredTemps = await dbContext.DriverTemporaryShippers
            .Where(t => t.ExpireAt <= TrueAppTime.TehranTime)
            .ToListAsync(ct);

        if (expiredTemps.Any())
        {
            try
            {
                dbContext.DriverTemporaryShippers.RemoveRange(expiredTemps);
                await dbContext.SaveChangesAsync(ct);
                logger.LogInformation("تعداد {Count} لیست موقت رانندگان که منقضی شده بودند، پاکسازی شدند.", expiredTemps.Count);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "خطا در زمان پاکسازی لیست موقت منقضی شده رانندگان.");
            }
        }
    }

    /// <summary>
    /// Pages through freight-payment requests with their driver, person and bank account. It
    /// filters by document code, driver name or mobile, status set and created-at range, then uses
    /// the shared id-page-join pattern.
    /// </summary>
    public async Task<PagedResultDto<DriverFreightPaymentListDto>> GetFreightPaymentsAsync(FreightPaymentRequestFilterDto filter, CancellationToken ct = default)
    {
        var query = dbContext.FreightPaymentRequests
            .AsNoTracking()
            .Include(r => r.Driver).ThenInclude(d => d.Person)
            .Include(r => r.PersonBankAccount)
            .AsQueryable();

        // Hyphens are removed from both the stored code and the search text, so a search matches
        // whether or not either one includes hyphens.
        if (!string.IsNullOrWhiteSpace(filter.DocumentCode))
            query = query.Where(r => r.DocumentCode.Replace("-", "").Contains(filter.DocumentCode.Replace("-", "")));
        
        if (!string.IsNullOrWhiteSpace(filter.Term))
            query = query.Where(r => r.Driver.Person.FullName.Contains(filter.Term) || r.Driver.Person.Mobile.Contains(filter.Term));
        
        if (filter.Statuses != null && filter.Statuses.Any())
        {
            // Status ints are cast to the enum without validation; a value with no matching status
            // matches no rows.
            var statusEnums = filter.Statuses.Select(s => (FreightPaymentRequestStatus)s).ToList();
            query = query.Where(r => statusEnums.Contains(r.Status));
        }

        // Both bounds are inclusive and compared against the full timestamp. A CreatedAtTo set to
        // midnight therefore excludes later times on that day.
        if (filter.CreatedAtFrom.HasValue)
            query = query.Where(r => r.CreatedAt >= filter.CreatedAtFrom.Value);

        if (filter.CreatedAtTo.HasValue)
            query = query.Where(r => r.CreatedAt <= filter.CreatedAtTo.Value);

        // A null or unknown SortBy sorts by Id, ascending unless SortDescending is set.
        query = filter.SortBy?.ToLower() switch
        {
            "documentcode" => filter.SortDescending ? query.OrderByDescending(r => r.DocumentCode) : query.OrderBy(r => r.DocumentCode),
            "drivername" => filter.SortDescending ? query.OrderByDescending(r => r.Driver.Person.FullName) : query.OrderBy(r => r.Driver.Person.FullName),
            "status" => filter.SortDescending ? query.OrderByDescending(r => r.Status) : query.OrderBy(r => r.Status),
            "createdat" => filter.SortDescending ? query.OrderByDescending(r => r.CreatedAt) : query.OrderBy(r => r.CreatedAt),
            _ => filter.SortDescending ? query.OrderByDescending(r => r.Id) : query.OrderBy(r => r.Id)
        };

        var orderedIds = await query.Select(x => x.Id).ToListAsync(ct);
        var totalCount = orderedIds.Count;

        var pagedIds = orderedIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        if (!pagedIds.Any())
        {
            return new PagedResultDto<DriverFreightPaymentListDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        var rows = await dbContext.FreightPaymentRequests
            .AsNoTracking()
            .Include(r => r.Driver).ThenInclude(d => d.Person)
            .Include(r => r.PersonBankAccount)
            .Where(r => pagedIds.Contains(r.Id))
            .ToListAsync(ct);

        // BankInfo shows the bank's display name and account number, or "-" when no account is
        // linked. HasDocuments is false for a null or blank value and for the literal "[]", which
        // is what CreateFreightPaymentDraftAsync stores.
        var items = pagedIds
            .Join(rows, id => id, r => r.Id, (id, r) => r)
            .Select(r => new DriverFreightPaymentListDto
            {
                Id = r.Id,
                DocumentCode = r.DocumentCode,
                DriverId = r.DriverId,
                PersonId = r.Driver.PersonId,
                DriverName = r.Driver.Person.FullName,
                DriverLegacyId = r.Driver.Person.LegacyId,
                BankInfo = r.PersonBankAccount != null ? $"{r.PersonBankAccount.BankId.GetDisplayName()} - {r.PersonBankAccount.AccountNumber}" : "-",
                Status = (int)r.Status,
                CreatedAt = r.CreatedAt,
                HasDocuments = !string.IsNullOrWhiteSpace(r.DocumentUrls) && r.DocumentUrls != "[]"
            }).ToList();

        return new PagedResultDto<DriverFreightPaymentListDto>
        {
            Data = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// Loads one request with its driver and items for the edit form, and throws a plain Exception
    /// if the id is not found.
    /// </summary>
    public async Task<FreightPaymentDto> GetFreightPaymentByIdAsync(int id, CancellationToken ct = default)
    {
        var req = await dbContext.FreightPaymentRequests
            .Include(r => r.Driver).ThenInclude(d => d.Person)
            .Include(r => r.Items).ThenInclude(i => i.ShipperSource)
            .FirstOrDefaultAsync(r => r.Id == id, ct);

        if (req == null) throw new Exception("درخواست یافت نشد.");

        var dto = new FreightPaymentDto
        {
            Id = req.Id,
            DocumentCode = req.DocumentCode,
            DriverId = req.DriverId,
            PersonId = req.Driver.PersonId,
            DriverLegacyId = req.Driver.Person.LegacyId,
            DriverName = req.Driver.Person.FullName,
            BankAccountId = req.PersonBankAccountId,
            Status = (int)req.Status,
            DocumentUrls = !string.IsNullOrWhiteSpace(req.DocumentUrls)
                ? JsonSerializer.Deserialize<List<string>>(req.DocumentUrls) ?? new List<string>()
                : new List<string>()
        };

        // AllowFreightPayment comes from the item's shipper source as it is now, not from a value
        // saved on the item.
        dto.Items = req.Items.Select(i => new FreightPaymentItemDto
        {
            Id = i.Id,
            ShipperSourceId = i.ShipperSourceId,
            ShipperSourceName = i.ShipperSource.Title,
            RequestedAmount = i.RequestedAmount,
            ApprovedAmount = i.ApprovedAmount,
            AllowFreightPayment = i.ShipperSource.AllowFreightPayment
        }).ToList();

        return dto;
    }

    /// <summary>
    /// Creates a New request with one zero-amount item for each given source id and a daily
    /// document code. Its ExpireAt is set from "Driver.FreightPaymentDraftValidityHours", which
    /// defaults to 6. The code-digit count defaults to 2.
    /// </summary>
    public async Task<int> CreateFreightPaymentDraftAsync(CreateFreightPaymentDraftDto input, CancellationToken ct = default)
    {
        var codeDigits = await settingService.GetValueAsync("Driver.FreightPaymentCodeDigits", 2, ct);
        var validityHours = await settingService.GetValueAsync("Driver.FreightPaymentDraftValidityHours", 6, ct);

#pragma warning disable EF1002
        // IgnoreQueryFilters lets the code generator see document codes from rows hidden by global
        // query filters, not only visible rows.
        var dailyCode = await dbContext.FreightPaymentRequests
            .IgnoreQueryFilters()
            .Select(x => x.DocumentCode)
            .GenerateNextDailyCodeAsync(9, codeDigits, ct);
#pragma warning restore EF1002
        // Setting ExpireAt is what makes CancelExpiredFreightPaymentDraftsAsync cancel this draft
        // once the validity period has passed.
        var request = new FreightPaymentRequest
        {
            LocationId = await locationResolver.ResolveCurrentLocationIdAsync(ct),
            DocumentCode = dailyCode,
            DriverId = input.DriverId,
            PersonBankAccountId = input.BankAccountId,
            Status = FreightPaymentRequestStatus.New,
            DocumentUrls = "[]",
            ExpireAt = TrueAppTime.TehranTime.AddHours(validityHours)
        };

        // Duplicate source ids in the input are not removed, so each one adds its own item.
        foreach (var sId in input.ShipperSourceIds)
        {
            request.Items.Add(new FreightPaymentRequestItem
            {
                ShipperSourceId = sId,
                RequestedAmount = 0,
                ApprovedAmount = 0
            });
        }

        dbContext.FreightPaymentRequests.Add(request);
        await dbContext.SaveChangesAsync(ct);

        return request.Id;
    }

    /// <summary>
    /// Moves a New request to Submitted. It stores the document URLs and reconciles the items with
    /// the input. Items with an id above 0 keep their rows and take the new amount. Existing items
    /// missing from the input are removed. Input items with an id of 0 or less are added for their
    /// ShipperSourceId. With existing items 5 and 6 and input [{Id 5, 100}, {Id 0, source 9, 50}],
    /// item 5 gets 100, item 6 is removed, and a new item for source 9 gets 50.
    /// </summary>
    public async Task SubmitFreightPaymentAsync(int id, SubmitFreightPaymentDto input, CancellationToken ct = default)
    {
         var req = await dbContext.FreightPaymentRequests.Include(r => r.Driver).ThenInclude(d => d.Person).Include(r => r.Items).FirstOrDefaultAsync(r => r.Id == id, ct);
         if (req == null) throw new Exception("درخواست یافت نشد.");
         if (req.Status != FreightPaymentRequestStatus.New) throw new Exception("فقط درخواست‌های پیش‌نویس قابل ثبت می‌باشند.");

         req.DocumentUrls = JsonSerializer.Serialize(input.DocumentUrls ?? new List<string>());
         
         foreach (var dtoItem in input.Items)
         {
             var item = req.Items.FirstOrDefault(i => i.Id == dtoItem.Id);
             if (item != null)
             {
                 item.RequestedAmount = dtoItem.RequestedAmount;
             }
         }
         
         var inputIds = input.Items.Where(i => i.Id > 0).Select(i => i.Id).ToList();
         // The list to remove is built before new items are added. New items have Id 0, which is
         // not in inputIds, so building it afterwards would remove them again.
         var toRemove = req.Items.Where(i => !inputIds.Contains(i.Id)).ToList();
         foreach (var r in toRemove)
         {
             req.Items.Remove(r);
         }

         foreach (var dtoItem in input.Items)
         {
             if (dtoItem.Id > 0)
             {
                 var existing = req.Items.FirstOrDefault(i => i.Id == dtoItem.Id);
                 if (existing != null)
                 {
                     existing.RequestedAmount = dtoItem.RequestedAmount;
                 }
             }
             else
             {
                 req.Items.Add(new FreightPaymentRequestItem
                 {
                     ShipperSourceId = dtoItem.ShipperSourceId,
                     RequestedAmount = dtoItem.RequestedAmount,
                     ApprovedAmount = 0
                 });
             }
         }
         
         // The status change is saved before the SMS is sent. If the SMS step throws, the request
         // stays Submitted and the exception reaches the caller.
         req.Status = FreightPaymentRequestStatus.Submitted;
         await dbContext.SaveChangesAsync(ct);

         // An SMS goes out only when the driver has a mobile number and the
         // "FreightPayment_Submitted" template exists and is active. A pattern template with a
         // pattern code goes through SendPatternAsync. Otherwise the plain template text is filled
         // from the same parameters.
         if (!string.IsNullOrWhiteSpace(req.Driver.Person.Mobile))
         {
             var tpl = await dbContext.SmsTemplates.FirstOrDefaultAsync(t => t.Key == "FreightPayment_Submitted", ct);
             if (tpl != null && tpl.IsActive)
             {
                 var parameters = new Dictionary<string, string> { { "driverName", req.Driver.Person.FullName }, { "code", req.DocumentCode } };
                 if (tpl.IsPattern && !string.IsNullOrWhiteSpace(tpl.PatternCode))
                     await smsService.SendPatternAsync(req.Driver.Person.Mobile, tpl.PatternCode, parameters);
                 else
                     await smsService.SendSmsAsync(req.Driver.Person.Mobile, SmsTemplateParser.ParseSimpleMessage(tpl.Template ?? "", parameters));
             }
         }
    }

    /// <summary>
    /// Moves a Submitted request to ApprovedWithoutPayment. It copies the approved amounts onto
    /// items matched by id, ignores unmatched ids, and resets IsSyncedToLegacy. The SMS depends on
    /// the same "Driver.SendSmsOnFreightPaymentApproved" setting, default true, that
    /// ApproveFreightPaymentAsync reads.
    /// </summary>
    public async Task ApproveWithoutPaymentAsync(int id, ApproveFreightPaymentDto input, CancellationToken ct = default)
    {
         var req = await dbContext.FreightPaymentRequests.Include(r => r.Items).Include(r => r.Driver).ThenInclude(d => d.Person).Include(r => r.PersonBankAccount).FirstOrDefaultAsync(r => r.Id == id, ct);
         if (req == null) throw new Exception("درخواست یافت نشد.");
         if (req.Status != FreightPaymentRequestStatus.Submitted) throw new Exception("درخواست در وضعیتی نیست که بتوان آن را تایید کرد.");

         foreach (var dtoItem in input.Items)
         {
             var item = req.Items.FirstOrDefault(i => i.Id == dtoItem.Id);
             if (item != null)
             {
                 item.ApprovedAmount = dtoItem.ApprovedAmount;
             }
         }

         req.Status = FreightPaymentRequestStatus.ApprovedWithoutPayment;
         req.IsSyncedToLegacy = false;
         await dbContext.SaveChangesAsync(ct);

         var sendSmsOnlyWithoutPayment = await settingService.GetValueAsync("Driver.SendSmsOnFreightPaymentApproved", true, ct);
         if (!sendSmsOnlyWithoutPayment) return;
             
         // The total is summed over every input item, including ids that matched no item on the
         // request. With input ids 1 (100) and 99 (50) where 99 is not on the request, the SMS
         // shows 150, while ApproveFreightPaymentAsync would show 100.
         var totalApproved = input.Items.Sum(i => i.ApprovedAmount);

         // The trailing slash is trimmed from the configured domain before the path and
         // PublicToken are appended, so the link always has a single slash.
         // GetPublicFreightPaymentByTokenAsync resolves that token.
         var systemDomain = await globalSettingService.GetValueAsync("Global.SystemDomain", "http://freight-portal.example", ct);
         var link = systemDomain.TrimEnd('/') + "/trading/view/freight-payment/" + req.PublicToken;
         var mobile = req.Driver.Person.Mobile;
         if (!string.IsNullOrWhiteSpace(mobile))
         {
             var tpl = await dbContext.SmsTemplates.FirstOrDefaultAsync(t => t.Key == "FreightPayment_ApprovedWithoutPayment", ct);
             if (tpl != null && tpl.IsActive)
             {
                 // "#,0" formats the amount as a whole number with group separators taken from the
                 // current culture, for example 1500000 as 1,500,000.
                 var parameters = new Dictionary<string, string> { { "driverName", req.Driver.Person.FullName }, { "amount", totalApproved.ToString("#,0") }, { "link", link } };
                 if (tpl.IsPattern && !string.IsNullOrWhiteSpace(tpl.PatternCode))
                     await smsService.SendPatternAsync(mobile, tpl.PatternCode, parameters);
                 else
                     await smsService.SendSmsAsync(mobile, SmsTemplateParser.ParseSimpleMessage(tpl.Template ?? "", parameters));
             }
         }
     }

    /// <summary>
    /// Moves a Submitted request to Approved, the only status PayFreightPaymentAsync accepts. The
    /// SMS total counts only input items that matched an item on the request. The SMS also includes
    /// the next payment date.
    /// </summary>
    public async Task ApproveFreightPaymentAsync(int id, ApproveFreightPaymentDto input, CancellationToken ct = default)
    {
         var req = await dbContext.FreightPaymentRequests.Include(r => r.Items).Include(r => r.Driver).ThenInclude(d => d.Person).Include(r => r.PersonBankAccount).FirstOrDefaultAsync(r => r.Id == id, ct);
         if (req == null) throw new Exception("درخواست یافت نشد.");
         if (req.Status != FreightPaymentRequestStatus.Submitted) throw new Exception("درخواست در وضعیتی نیست که بتوان آن را تایید کرد.");

         decimal totalApproved = 0;
         foreach (var dtoItem in input.Items)
         {
             var item = req.Items.FirstOrDefault(i => i.Id == dtoItem.Id);
             if (item != null)
             {
                 item.ApprovedAmount = dtoItem.ApprovedAmount;
                 totalApproved += dtoItem.ApprovedAmount;
             }
         }

         req.Status = FreightPaymentRequestStatus.Approved;
         await dbContext.SaveChangesAsync(ct);

         var sendSms = await settingService.GetValueAsync("Driver.SendSmsOnFreightPaymentApproved", true, ct);
         if (!sendSms) return;

         // The payment weekday is stored as a DayOfWeek int and defaults to Thursday. The days
         // until payment are (payment − today + 7) % 7: from Saturday (6) to Thursday (4) that is
         // 5, on a Thursday it is 0 (today), and on a Friday it is 6.
         var paymentDayOfWeek = await settingService.GetValueAsync("System.FreightPaymentDayOfWeek", (int)DayOfWeek.Thursday, ct);
         var today = TrueAppTime.TehranTime.Date;
         int daysUntilPayment = (paymentDayOfWeek - (int)today.DayOfWeek + 7) % 7;
         var targetDate = today.AddDays(daysUntilPayment);
         // The target date is formatted as a Persian calendar date with "/" as the separator.
         string pDateStr = targetDate.ToPersianDateString("/");
         
         var systemDomain = await globalSettingService.GetValueAsync("Global.SystemDomain", "http://freight-portal.example", ct);
         var link = systemDomain.TrimEnd('/') + "/trading/view/freight-payment/" + req.PublicToken;
         var mobile = req.Driver.Person.Mobile;
         if (!string.IsNullOrWhiteSpace(mobile))
         {
             var tpl = await dbContext.SmsTemplates.FirstOrDefaultAsync(t => t.Key == "FreightPayment_Approved", ct);
             if (tpl != null && tpl.IsActive)
             {
                 var parameters = new Dictionary<string, string> 
                 { 
                     { "driverName", req.Driver.Person.FullName }, 
                     { "amount", totalApproved.ToString("#,0") }, 
                     { "date", pDateStr },
                     { "link", link }
                 };
                 if (tpl.IsPattern && !string.IsNullOrWhiteSpace(tpl.PatternCode))
                     await smsService.SendPatternAsync(mobile, tpl.PatternCode, parameters);
                 else
                     await smsService.SendSmsAsync(mobile, SmsTemplateParser.ParseSimpleMessage(tpl.Template ?? "", parameters));
             }
         }
     }

    /// <summary>
    /// Sets every New request whose ExpireAt is set and at or before now to Canceled, without
    /// deleting it. Drafts created through SaveFreightPaymentAsync have no ExpireAt, so this never
    /// cancels them. A failed save is not caught.
    /// </summary>
    public async Task CancelExpiredFreightPaymentDraftsAsync(CancellationToken ct = default)
    {
        var now = TrueAppTime.TehranTime;
        var expired = await dbContext.FreightPaymentRequests
            .Where(r => r.Status == FreightPaymentRequestStatus.New && r.ExpireAt != null && r.ExpireAt <= now)
            .ToListAsync(ct);

        if (expired.Any())
        {
            foreach (var item in expired)
            {
                item.Status = FreightPaymentRequestStatus.Canceled;
            }
            await dbContext.SaveChangesAsync(ct);
            logger.LogInformation("تعداد {Count} پیش‌نویس درخواست کرایه منقضی و لغو شد.", expired.Count);
        }
    }

    /// <summary>
    /// Pays an Approved request. It creates one successful outgoing transfer for the sum of the
    /// stored ApprovedAmount values and marks the request Paid, and both changes commit in the same
    /// SaveChangesAsync. A total of zero or less throws before anything is written.
    /// </summary>
    public async Task PayFreightPaymentAsync(int id, PayFreightPaymentDto input, CancellationToken ct = default)
    {
         var req = await dbContext.FreightPaymentRequests.Include(r => r.Items).Include(r => r.Driver).ThenInclude(d => d.Person).FirstOrDefaultAsync(r => r.Id == id, ct);
         if (req == null) throw new Exception("درخواست یافت نشد.");
         if (req.Status != FreightPaymentRequestStatus.Approved) throw new Exception("فقط درخواست‌های تایید شده قابل پرداخت هستند.");

         var totalAmount = req.Items.Sum(i => i.ApprovedAmount);
         if (totalAmount <= 0) throw new Exception("مبلغ قابل پرداخت صفر است.");

         var financeCodeDigits = await settingService.GetValueAsync("Finance.CodeDigits", 2, ct);
         // The prefix marks today's codes, and IgnoreQueryFilters makes the search include every
         // transaction that starts with it, including rows hidden by global query filters.
         string prefixStrPay = Quanobex.Shared.Kernel.Extensions.DateExtensions.GetDailyCodeSearchPrefix(Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime, 5);
         var existingCodesPay = await dbContext.FinancialTransactions
             .IgnoreQueryFilters()
             .Where(x => x.DocumentCode.StartsWith(prefixStrPay))
             .Select(x => x.DocumentCode)
             .ToListAsync(ct);
             
         // The next number is the largest numeric suffix plus 1, or 1 if there are no codes yet. A
         // suffix that is not a number counts as 0. With suffixes 01 and 07, the next number is 8,
         // and with "Finance.CodeDigits" at its default of 2 it becomes "08". "D2" pads with
         // leading zeros to a minimum width and does not shorten longer values, so 100 stays
         // "100".
         int nextVal = existingCodesPay.Any() ? existingCodesPay.Max(c => { int v; return int.TryParse(c.Substring(prefixStrPay.Length), out v) ? v : 0; }) + 1 : 1;
         string dailyCode = prefixStrPay + nextVal.ToString($"D{financeCodeDigits}");

         // The transaction is linked to the driver's Person and to this request. Its bank account
         // comes from the input, and its date is the current time.
         var transaction = new FinancialTransaction
         {
             LocationId = await locationResolver.ResolveCurrentLocationIdAsync(ct),
             DocumentCode = dailyCode,
             Direction = TransactionDirection.Payment,
             Method = PaymentMethod.Transfer,
             Amount = totalAmount,
             PersonId = req.Driver.PersonId,
             SystemBankAccountId = input.SystemBankAccountId,
             Status = PaymentStatus.Success,
             TransactionDate = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime,
             Description = "پرداخت کرایه طبق درخواست " + req.DocumentCode,
             FreightPaymentRequestId = req.Id
        };

        dbContext.FinancialTransactions.Add(transaction);

        // IsSyncedToLegacy is reset together with the new Paid status, so both are saved alongside
        // the transaction.
        req.Status = FreightPaymentRequestStatus.Paid;
        req.IsSyncedToLegacy = false;

        await dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Resolves a request from its public token for the link sent by SMS. IgnoreQueryFilters
    /// bypasses global filters, while the explicit IsDeleted check still rejects deleted rows. An
    /// unknown token throws.
    /// </summary>
    public async Task<object> GetPublicFreightPaymentByTokenAsync(string token, CancellationToken ct = default)
    {
        var req = await dbContext.FreightPaymentRequests
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Include(r => r.Driver).ThenInclude(d => d.Person)
            .Include(r => r.Items).ThenInclude(i => i.ShipperSource)
            .Include(r => r.PersonBankAccount)
            .FirstOrDefaultAsync(r => r.PublicToken == token && !r.IsDeleted, ct);

        if (req == null) throw new Exception("لینک نامعتبر است.");

        var settings = await tradingSettingsService.GetSystemSettingsAsync(ct);

        // An anonymous object carrying the bank card, the IBAN, a per-item title and amounts, the
        // approved total and the trading system settings. BankName falls back to a fixed label
        // when no account is linked.
        return new
        {
            DocumentCode = req.DocumentCode,
            DriverName = req.Driver.Person.FullName,
            Status = req.Status,
            BankName = req.PersonBankAccount?.BankId.GetDisplayName() ?? "نامشخص",
            CardNumber = req.PersonBankAccount?.CardNumber,
            Iban = req.PersonBankAccount?.Iban,
            TotalApproved = req.Items.Sum(i => i.ApprovedAmount),
            Items = req.Items.Select(i => new { i.ShipperSource.Title, i.RequestedAmount, i.ApprovedAmount }),
            Settings = settings
        };
    }

    /// <summary>
    /// Creates or edits a draft request's driver, bank account, document URLs and status. The only
    /// statuses accepted are New and Canceled, and an existing request must still be New.
    /// Submitting, approving and paying go through their own methods. Items in the input are
    /// ignored.
    /// </summary>
    public async Task<int> SaveFreightPaymentAsync(int? id, FreightPaymentDto input, CancellationToken ct = default)
    {
        FreightPaymentRequest request;

        // Status changes beyond draft go through submit / approve / pay
        var requestedStatus = (FreightPaymentRequestStatus)input.Status;
        if (requestedStatus != FreightPaymentRequestStatus.New && requestedStatus != FreightPaymentRequestStatus.Canceled)
            throw new Exception("وضعیت درخواست از این طریق قابل تغییر نیست.");

        if (id.HasValue && id.Value > 0)
        {
            // FindAsync checks the context's tracked entities before it queries the database, and
            // it loads no navigations.
            request = await dbContext.FreightPaymentRequests.FindAsync([id.Value], ct);
            if (request == null) throw new Exception("درخواست یافت نشد.");
            
            // Only draft can be edited via this format
            if (request.Status != FreightPaymentRequestStatus.New)
                throw new Exception("این درخواست تعیین وضعیت شده و از اینجا به بعد اطلاعات آن قفل می‌باشد.");
        }
        else
        {
            // A new request gets a daily code and the resolved location. Unlike
            // CreateFreightPaymentDraftAsync, it gets no ExpireAt and no items.
            var codeDigits = await settingService.GetValueAsync("Driver.FreightPaymentCodeDigits", 2, ct);
#pragma warning disable EF1002
            var dailyCode = await dbContext.FreightPaymentRequests
                .IgnoreQueryFilters()
                .Select(x => x.DocumentCode)
                .GenerateNextDailyCodeAsync(9, codeDigits, ct);
#pragma warning restore EF1002
            request = new FreightPaymentRequest 
            { 
                LocationId = await locationResolver.ResolveCurrentLocationIdAsync(ct),
                DocumentCode = dailyCode
            };
            dbContext.FreightPaymentRequests.Add(request);
        }

        request.DriverId = input.DriverId;
        request.PersonBankAccountId = input.BankAccountId;
        request.Status = requestedStatus;
        request.DocumentUrls = JsonSerializer.Serialize(input.DocumentUrls ?? new List<string>());
        
        await dbContext.SaveChangesAsync(ct);
        return request.Id;
    }

    /// <summary>
    /// A missing id is a silent no-op. Only New or Canceled requests can be removed; any other
    /// status throws before Remove is called.
    /// </summary>
    public async Task DeleteFreightPaymentAsync(int id, CancellationToken ct = default)
    {
        var req = await dbContext.FreightPaymentRequests.FindAsync([id], ct);
        if (req != null)
        {
            if (req.Status != FreightPaymentRequestStatus.New && req.Status != FreightPaymentRequestStatus.Canceled)
                throw new Exception("فقط درخواست‌های پیش‌نویس/لغو شده قابل حذف می‌باشند.");
            
            dbContext.FreightPaymentRequests.Remove(req);
            await dbContext.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Sets or clears the driver's PredictionIgnoreUntil; passing null clears it. A missing driver
    /// is a silent no-op. A successful change sends the Drivers lookup notice.
    /// </summary>
    public async Task MutePredictionAsync(int id, DateTime? until, CancellationToken ct = default)
    {
        var driver = await dbContext.Drivers.FindAsync([id], ct);
        if (driver != null)
        {
            driver.PredictionIgnoreUntil = until;
            await dbContext.SaveChangesAsync(ct);
            await appNotificationService.SendToAllAsync("LookupDataChanged", "Drivers");
        }
    }
}
