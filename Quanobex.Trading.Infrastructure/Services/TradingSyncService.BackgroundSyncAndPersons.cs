/*
 * Runs the trading sync in the background under a process-wide guard. It also merges persons,
 * their customer, shipper and driver roles, and vehicles from the legacy SQL Server Person table
 * and the FEX MySQL tables into the EF Core context. TriggerBackgroundSyncAsync sets static flags
 * under a lock, starts the work on the thread pool in a fresh DI scope, and clears the flags in a
 * finally block, while GetSyncStatusAsync reads them under the same lock. SyncPersonsAndRolesAsync
 * loads all source rows and all existing persons and vehicles into memory, then matches them in
 * three passes: legacy persons, FEX shippers with their inventories, and FEX drivers. It saves
 * once at the end, but new shipper sources are written straight into the legacy Person table as
 * they are found.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Dapper;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    // وضعیت ایستا برای مدیریت سینک‌های همزمان و جلوگیری از کرش برنامه
    private static bool _isSyncRunning = false;
    /// <summary>
    /// Static, so these flags are shared by every instance in the process, including the one
    /// resolved inside the background scope; they are read and written only under _syncLock.
    /// </summary>
    private static bool _isSyncingOnlyEdited = false;
    private static readonly object _syncLock = new();

    /// <summary>
    /// Takes a snapshot of both flags under the lock, so the two values always come from the same
    /// moment; the returned task is already completed.
    /// </summary>
    public Task<object> GetSyncStatusAsync()
    {
        lock (_syncLock)
        {
            return Task.FromResult<object>(new
            {
                isSyncRunning = _isSyncRunning,
                isSyncingOnlyEdited = _isSyncingOnlyEdited
            });
        }
    }

    /// <summary>
    /// Returns as soon as the work is queued, so the returned task says nothing about success or
    /// failure; outcome is reported only through SystemEvent notifications and the status flags. A
    /// call while a sync is running throws instead of waiting.
    /// </summary>
    public async Task TriggerBackgroundSyncAsync(bool onlyEdited = false)
    {
        // Check and set happen inside one lock, so two concurrent callers cannot both start a
        // sync.
        lock (_syncLock)
        {
            if (_isSyncRunning)
            {
                throw new Exception("همگام‌سازی دیگری در حال اجراست. لطفاً شکیبا باشید.");
            }
            _isSyncRunning = true;
            _isSyncingOnlyEdited = onlyEdited;
        }

        // رهاسازی کاملاً ایمن و بدون قید و بند وظیفه همگام‌سازی در پس‌زمینه
        _ = Task.Run(async () =>
        {
            // The outer try exists so the finally below resets the flags even when the error
            // notification in the inner catch throws.
            try
            {
                try
                {
                    // A new scope is needed because the work outlives the caller; the resolved
                    // services, including whatever the sync service depends on, come from this
                    // scope and are disposed with it.
                    using var scope = _scopeFactory.CreateScope();
                    var notificationService = scope.ServiceProvider.GetRequiredService<IAppNotificationService>();
                    await notificationService.SendToAllAsync("SystemEvent", new { Type = "TradingSyncStarted", Data = new { OnlyEdited = onlyEdited } });

                    // The sync methods run on a scope-resolved instance rather than on this one,
                    // so they use the new scope's dependencies; CancellationToken.None means a
                    // started run cannot be cancelled from outside.
                    var localSyncService = scope.ServiceProvider.GetRequiredService<ITradingSyncService>();
                    if (onlyEdited)
                    {
                        await localSyncService.SyncOnlyEditedDocumentsAsync(CancellationToken.None);
                    }
                    else
                    {
                        await localSyncService.SyncPendingDocumentsAsync(CancellationToken.None);
                    }

                    // Publishing happens only after the sync method returns without throwing, and
                    // the completed notification comes after it, so a publish failure ends in the
                    // error notification instead.
                    var publisher = scope.ServiceProvider.GetRequiredService<Quanobex.Shared.Kernel.Events.IEventPublisher>();
                    await publisher.PublishAsync(new Quanobex.Shared.Kernel.Events.TradingSyncCompletedIntegrationEvent
                    {
                        OnlyEdited = onlyEdited
                    });

                    await notificationService.SendToAllAsync("SystemEvent", new { Type = "TradingSyncCompleted", Data = new { OnlyEdited = onlyEdited } });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "خطای کلی در سینک دستی بک‌گراند");
                    // A second scope is created because the first one, declared with using inside
                    // the try block, is already disposed when control reaches the catch.
                    using var scope2 = _scopeFactory.CreateScope();
                    var notificationService2 = scope2.ServiceProvider.GetRequiredService<IAppNotificationService>();
                    await notificationService2.SendToAllAsync("SystemEvent", new { Type = "TradingSyncError", Data = new { OnlyEdited = onlyEdited } });
                }
            }
            finally
            {
                // Runs on both success and failure, so a later trigger call is accepted again.
                lock (_syncLock)
                {
                    _isSyncRunning = false;
                    _isSyncingOnlyEdited = false;
                }
            }
        });

        // Nothing else is awaited; this keeps the async signature and completes immediately.
        await Task.CompletedTask;
    }

    /// <summary>
    /// All matching is done against in-memory lists, and every new person is appended to them, so
    /// persons added in an earlier pass are found by later passes in the same run. Nothing reaches
    /// the new database until the final SaveChangesAsync.
    /// </summary>
    private async Task SyncPersonsAndRolesAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("شروع استخراج اطلاعات اشخاص و نقش‌ها از سیستم‌های Legacy...");

        // The connection stays open for the whole method because InsertIntoDelphiAsync reuses it
        // during the shipper pass.
        var connectionString = _legacySqlFactory.GetLatestDatabaseConnection();
        using var sqlDb = new SqlConnection(connectionString);
        sqlDb.Open();

        // استخراج و نرمال‌سازی اطلاعات از جدول اشخاص MSSQL قدیمی
        var legacyPersons = await sqlDb.LoggedQueryAsync<LegacyPersonDto>(
            _logger,
            "SELECT NoPerson, NameFamily, Mobile, MoFo FROM [dbo].[Person]");

        // استخراج و نرمال‌سازی اطلاعات از جداول خارجی MySQL/MariaDB (FEX)
        // استخراج رانندگان، لیست صاحبان بار و انبارهایشان از MariaDB جدید (FEX)
        var fexDrivers = new List<FexDriverDto>();
        var fexShippers = new List<FexShipperDto>();
        var fexInventories = new List<FexShipperInventoryDto>();

        // With no FEX connection string, or after a FEX query fails, the lists not yet filled stay
        // empty and their passes do nothing. The queries run in order, so a failure on shippers
        // still leaves drivers loaded.
        if (!string.IsNullOrWhiteSpace(_fexMysqlConnectionString))
        {
            try
            {
                // Dapper opens this closed connection for each query and closes it again.
                using var mysqlDb = new MySqlConnection(_fexMysqlConnectionString);
                fexDrivers = (await mysqlDb.QueryAsync<FexDriverDto>(
                    "SELECT driver_id, driver_name, driver_mobile, driver_mobile_reserve, driver_machine_no, driver_machine_type, driver_note FROM driver")).ToList();
                fexShippers = (await mysqlDb.QueryAsync<FexShipperDto>(
                    "SELECT shipper_id, shipper_name, shipper_mobile FROM shippers")).ToList();
                fexInventories = (await mysqlDb.QueryAsync<FexShipperInventoryDto>(
                    "SELECT id, shipper_id, title FROM shippers_inventory")).ToList();
                _logger.LogInformation("اطلاعات از دیتابیس MySQL (FEX) با موفقیت دریافت شد.");
            }
            catch (Exception mysqlEx)
            {
                _logger.LogWarning(mysqlEx, "ارتباط با دیتابیس MySQL برقرار نشد. سینک با اطلاعات موجود دلفی ادامه می‌یابد.");
            }
        }

        // واکشی رکوردهای موجود از دیتابیس جدید برای انجام عملیات merge
        var existingPersons = await _dbContext.Persons
            .IgnoreQueryFilters()
            .Include(p => p.ShipperRole).ThenInclude(s => s.Sources)
            .Include(p => p.DriverRole)
            .Include(p => p.CustomerRole)
            .ToListAsync(cancellationToken);

        // Both lists bypass global query filters, so rows those filters would hide still take part
        // in matching and are not added a second time. Vehicles are matched only by plate.
        var existingVehicles = await _dbContext.Vehicles
            .IgnoreQueryFilters()
            .ToListAsync(cancellationToken);

        // ۱. پردازش و سینک اشخاص و مشتریان Legacy
        foreach (var lp in legacyPersons)
        {
            // MoFo decides the role: one value adds CustomerRole, the shipper value adds
            // ShipperRole and a source, and any other value only creates or updates the person.
            var mofo = lp.MoFo.ToPersianString();
            var normalizedFullName = lp.NameFamily.ToPersianString() ?? "نامشخص";
            var normalizedMobile = lp.Mobile.ToPersianString() ?? string.Empty;

            Person? existingPerson = null;
            ShipperSource? existingSource = null;

            // اگر نقش صاحب بار باشد، ابتدا بر اساس شماره شخص منبع کاربر را جستجو می‌کنیم (اولویت ۱۰۰٪)
            if (mofo == "صاحب بار")
            {
                // For shipper rows the legacy number is looked up first among shipper sources,
                // since one person may own several sources, each tied to its own legacy Person
                // row. Example: row NoPerson 42 whose source already has LegacyPersonId 42
                // resolves to that source's owner, even if the owner's LegacyId differs.
                existingSource = existingPersons
                    .Where(p => p.ShipperRole != null)
                    .SelectMany(p => p.ShipperRole!.Sources)
                    .FirstOrDefault(s => s.LegacyPersonId == lp.NoPerson);

                if (existingSource != null)
                {
                    existingPerson = existingPersons.FirstOrDefault(p => p.ShipperRole?.Sources.Contains(existingSource) == true);
                }
            }

            // اگر یافت نشد، بر اساس شماره شخص اصلی جستجو می‌کنیم
            existingPerson ??= existingPersons.FirstOrDefault(p => p.LegacyId == lp.NoPerson);

            // اگر همچنان یافت نشد، بر اساس نام کامل جستجو می‌کنیم
            existingPerson ??= existingPersons.FirstOrDefault(p => p.FullName == normalizedFullName);

            // Lookup order is source number, then person LegacyId, then exact normalized full
            // name, so legacy rows with equal names resolve to one person. New persons go into
            // both the context and existingPersons.
            if (existingPerson == null)
            {
                existingPerson = new Person
                {
                    LegacyId = lp.NoPerson,
                    FullName = normalizedFullName,
                    Mobile = normalizedMobile,
                    IsDeleted = false,
                    IsSyncedToLegacy = true
                };
                _dbContext.Persons.Add(existingPerson);
                existingPersons.Add(existingPerson);
            }
            else
            {
                // Found persons are only filled in, never overwritten: the mobile only when empty,
                // and LegacyId only when it is zero or negative.
                if (string.IsNullOrWhiteSpace(existingPerson.Mobile) && !string.IsNullOrWhiteSpace(normalizedMobile))
                {
                    existingPerson.Mobile = normalizedMobile;
                }
                if (existingPerson.LegacyId <= 0 && lp.NoPerson > 0)
                {
                    existingPerson.LegacyId = lp.NoPerson;
                }
            }

            // پردازش و ایجاد نقش‌ها بر اساس فیلد MoFo
            if (mofo == "مشتری")
            {
                // ??= leaves an existing role untouched; a new customer gets no category and the
                // InPerson type.
                existingPerson.CustomerRole ??= new Customer
                {
                    CategoryId = null,
                    Type = CustomerType.InPerson // پیش‌فرض تعامل دوطرفه
                };
            }
            else if (mofo == "صاحب بار")
            {
                existingPerson.ShipperRole ??= new Shipper();

                // A source is added only when none matched by legacy number. A person found by
                // LegacyId or name therefore gains a new source carrying this row's name and
                // number.
                if (existingSource == null)
                {
                    existingPerson.ShipperRole.Sources.Add(new ShipperSource
                    {
                        Title = normalizedFullName,
                        LegacyPersonId = lp.NoPerson,
                        IsDeleted = false,
                        IsSyncedToLegacy = true
                    });
                }
                else if (existingSource.LegacyPersonId <= 0 && lp.NoPerson > 0)
                {
                    existingSource.LegacyPersonId = lp.NoPerson;
                }
            }
        }

        // ۲. پردازش و سینک صاحبان بار (شیپرها) و منابع بار (انبارها) از MySQL (FEX)
        foreach (var fs in fexShippers)
        {
            // Shipper pass: a person is matched by non-empty mobile first, then by name, and
            // persons created here are marked as not synced to legacy.
            var fexName = fs.shipper_name.ToPersianString() ?? "نامشخص";
            var fexMobile = fs.shipper_mobile.ToPersianString() ?? string.Empty;

            // هماهنگ‌سازی دقیق بر اساس شماره موبایل یا نام
            var person = existingPersons.FirstOrDefault(p => p.Mobile == fexMobile && !string.IsNullOrEmpty(p.Mobile)) ??
                         existingPersons.FirstOrDefault(p => p.FullName == fexName);

            if (person == null)
            {
                person = new Person
                {
                    FullName = fexName,
                    Mobile = fexMobile,
                    IsDeleted = false,
                    IsSyncedToLegacy = false
                };
                _dbContext.Persons.Add(person);
                existingPersons.Add(person);
            }
            else if (string.IsNullOrWhiteSpace(person.Mobile) && !string.IsNullOrWhiteSpace(fexMobile))
            {
                person.Mobile = fexMobile;
            }

            // The FEX shipper id is always written, so when several FEX shippers match the same
            // person, the last one wins.
            if (person.ShipperRole == null)
            {
                person.ShipperRole = new Shipper { LegacyFexId = fs.shipper_id };
            }
            else
            {
                person.ShipperRole.LegacyFexId = fs.shipper_id; // ذخیره مستقیم آیدی جدول اصلی FEX
            }

            var relatedInventories = fexInventories.Where(x => x.shipper_id == fs.shipper_id).ToList();
            foreach (var inv in relatedInventories)
            {
                // When the converted title is null, the person's name is used as the source title.
                var invTitle = inv.title.ToPersianString() ?? person.FullName;

                // جستجوي منبع بار موجود بر اساس آی‌دی FEX یا عنوان سورس
                var existingSource = person.ShipperRole.Sources
                    .FirstOrDefault(s => s.LegacyFexInventoryId == inv.id || s.Title == invTitle);

                // Sources match by FEX inventory id or by title, so a source with the same title
                // from the legacy pass is reused and only gains the inventory id. An unmatched
                // inventory is inserted into the legacy Person table at once, and its new identity
                // becomes LegacyPersonId; that row stays even if the final save fails.
                if (existingSource == null)
                {
                    // ثبت مستقیم منبع بار جدید در دلفی
                    var generatedLegacyId = await InsertIntoDelphiAsync(sqlDb, invTitle, person.Mobile, "صاحب بار");

                    existingSource = new ShipperSource
                    {
                        LegacyFexInventoryId = inv.id,
                        LegacyPersonId = generatedLegacyId,
                        Title = invTitle,
                        IsDeleted = false,
                        IsSyncedToLegacy = true
                    };
                    person.ShipperRole.Sources.Add(existingSource);
                }
                else
                {
                    existingSource.LegacyFexInventoryId = inv.id;
                }
            }
        }

        // ۳. پردازش و سینک رانندگان و ماشین‌های MySQL (FEX)
        foreach (var fd in fexDrivers)
        {
            // Driver pass: matching and person creation follow the shipper pass, with different
            // fallback names.
            var drvName = fd.driver_name.ToPersianString() ?? "راننده نامشخص";
            var drvMobile = fd.driver_mobile.ToPersianString() ?? string.Empty;
            var drvPlate = fd.driver_machine_no.ToPersianString() ?? "";

            var person = existingPersons.FirstOrDefault(p => p.Mobile == drvMobile && !string.IsNullOrEmpty(p.Mobile)) ??
                         existingPersons.FirstOrDefault(p => p.FullName == drvName);

            if (person == null)
            {
                person = new Person
                {
                    FullName = drvName,
                    Mobile = drvMobile,
                    IsDeleted = false,
                    IsSyncedToLegacy = false
                };
                _dbContext.Persons.Add(person);
                existingPersons.Add(person);
            }
            else if (string.IsNullOrWhiteSpace(person.Mobile) && !string.IsNullOrWhiteSpace(drvMobile))
            {
                person.Mobile = drvMobile;
            }

            // A new driver role starts as incoming. An existing one gets the FEX id and is
            // switched to outgoing, while its reserve mobile and note keep their old values.
            if (person.DriverRole == null)
            {
                person.DriverRole = new Driver
                {
                    LegacyFexId = fd.driver_id,
                    ReserveMobile = fd.driver_mobile_reserve,
                    Note = fd.driver_note,
                    IsIncoming = true,
                    IsOutgoing = false,
                    IsDeleted = false
                };
            }
            else
            {
                person.DriverRole.LegacyFexId = fd.driver_id;
                person.DriverRole.IsIncoming = false;
                person.DriverRole.IsOutgoing = true;
            }

            // ایجاد خودروی راننده در صورت عدم وجود پلاک
            if (!string.IsNullOrWhiteSpace(drvPlate) && drvPlate != "0" && drvPlate != "1")
            {
                // Plates that are blank, "0" or "1" are skipped. A vehicle is created only when no
                // known vehicle has the same plate, and an existing vehicle is left unchanged. A
                // machine type of zero or less leaves VehicleTypeId null.
                var existingVehicle = existingVehicles.FirstOrDefault(v => v.PlateNumber == drvPlate);
                if (existingVehicle == null)
                {
                    var newVehicle = new Vehicle
                    {
                        PlateNumber = drvPlate,
                        VehicleTypeId = fd.driver_machine_type > 0 ? fd.driver_machine_type : null,
                        DefaultDriver = person.DriverRole,
                        IsDeleted = false
                    };
                    _dbContext.Vehicles.Add(newVehicle);
                    existingVehicles.Add(newVehicle);
                }
            }
        }

        // One save covers all three passes; if it throws, none of the new-database changes from
        // this run persist.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }


    /// <summary>
    /// ثبت مستقیم و آنی ردیف رکورد جدید در جدول Person دیتابیس دلفی قدیمی و بازگرداندن شماره جدید
    /// </summary>
    private async Task<int> InsertIntoDelphiAsync(IDbConnection sqlDb, string name, string mobile, string mofo)
    {
        // The remaining columns get fixed defaults. SCOPE_IDENTITY in the same batch returns the
        // identity generated by this INSERT, not one produced by a trigger.
        const string sql = @"
            INSERT INTO [dbo].[Person] ([NameFamily], [Fax], [Mobile],[MoFo],[FirstCostBes],[FirstCostBed], [Etebar], [CDate], [CId], [UDate],[UId]) 
            VALUES (@Name, N'معمولي', @Mobile, @MoFo, 0.00, 0.00, 0.00, GETDATE(), 1, GETDATE(), 1);
            SELECT CAST(SCOPE_IDENTITY() AS INT);";

        // Each parameter goes through ToLegacyString before binding, and the batch result is read
        // as a single int.
        var insertedId = await sqlDb.LoggedQuerySingleAsync<int>(
            _logger,
            sql,
            new
            {
                Name = name.ToLegacyString(),
                Mobile = mobile.ToLegacyString(),
                MoFo = mofo.ToLegacyString()
            });

        return insertedId;
    }

    /// <summary>
    /// Only logs, then delegates to SyncPaymentsAndReceiptsAsync with the same token.
    /// </summary>
    private async Task SyncAllLegacyChequesAsync(CancellationToken ct)
    {
        _logger.LogInformation("شروع استخراج کامل چک‌های Legacy...");
        await SyncPaymentsAndReceiptsAsync(ct);
    }

    /// <summary>
    /// Property names equal the selected column names, so Dapper maps each row by name.
    /// </summary>
    private class LegacyPersonDto
    {
        public int NoPerson { get; set; }
        public string NameFamily { get; set; } = default!;
        public string Mobile { get; set; } = default!;
        public string MoFo { get; set; } = default!;
    }

    /// <summary>
    /// Snake_case names mirror the MySQL columns for Dapper's name-based mapping.
    /// </summary>
    private class FexDriverDto
    {
        public int driver_id { get; set; }
        public string driver_name { get; set; } = default!;
        public string driver_mobile { get; set; } = default!;
        public string driver_mobile_reserve { get; set; } = default!;
        public string driver_machine_no { get; set; } = default!;
        public int driver_machine_type { get; set; }
        public string driver_note { get; set; } = default!;
    }

    private class FexShipperDto
    {
        public int shipper_id { get; set; }
        public string shipper_name { get; set; } = default!;
        public string shipper_mobile { get; set; } = default!;
    }

    /// <summary>
    /// Linked to shippers through shipper_id; id is stored on a source as LegacyFexInventoryId.
    /// </summary>
    private class FexShipperInventoryDto
    {
        public int id { get; set; }
        public int shipper_id { get; set; }
        public string title { get; set; } = default!;
    }

    private partial class LegacySyncChequeDto
    {
        public int Id { get; set; }
    }
}
