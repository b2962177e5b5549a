using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Data;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Constants;
using Quanobex.Trading.Core.Domain;

namespace Quanobex.Trading.Infrastructure.Services;

public class LegacyTradingGateway : ILegacyTradingGateway
{
    private readonly ILegacyConnectionFactory _connectionFactory;
    private readonly ILogger<LegacyTradingGateway> _logger;
    private readonly IGlobalSettingService _globalSettingService;
    private readonly ISettingService _settingService;
    private readonly TradingDbContext _dbContext;

    public LegacyTradingGateway(
        ILegacyConnectionFactory connectionFactory,
        ILogger<LegacyTradingGateway> logger,
        IGlobalSettingService globalSettingService,
        ISettingService settingService,
        TradingDbContext dbContext)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
        _globalSettingService = globalSettingService;
        _settingService = settingService;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Runs one write against the accounting database and the local EF Core context as a single
    /// unit. The action gets the open legacy connection and its transaction and must pass that
    /// transaction to every command. The local context is saved only after the action has finished.
    /// Either both sides commit or both roll back, and the exception is always rethrown to the
    /// caller.
    /// </summary>
    private async Task ExecuteInLegacyAsync(
            Func<SqlConnection, SqlTransaction, Task> action,
            string entityName,
            int entityId,
            CancellationToken ct)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        _logger.LogDebug("[LegacyGateway] شروع اتصال به دلفی برای [{EntityName} - ID: {EntityId}]", entityName, entityId);

        var connStr = _connectionFactory.GetLatestDatabaseConnection();
        using var connection = new SqlConnection(connStr);
        await connection.OpenAsync(ct);

        _logger.LogDebug("[LegacyGateway] اتصال به دلفی در {ElapsedMs}ms موفقیت‌آمیز بود. شروع تراکنش...", stopwatch.ElapsedMilliseconds);

        // The legacy transaction starts before the local one. The commit and rollback steps below
        // keep that same order: legacy first, then local.
        using var transaction = connection.BeginTransaction();

        using var localTx = await _dbContext.Database.BeginTransactionAsync(ct);

        try
        {
            // The action may change tracked entities, for example when the sales invoice stamps a
            // legacy line id. Those changes are persisted by the SaveChangesAsync call that
            // follows, so the action itself must not save.
            await action(connection, transaction);

            _logger.LogDebug("[LegacyGateway] آماده‌سازی کوئری‌های دلفی پایان یافت. تلاش برای ذخیره وضعیت محلی در دات‌نت...");

            // Saving locally before either commit means a local save failure still rolls back the
            // legacy writes in the catch blocks.
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogDebug("[LegacyGateway] دات‌نت با موفقیت ذخیره شد. در حال کامیت (Commit) تراکنش‌ها...");

            // There is a window after this commit and before the local commit. If the local commit
            // fails in that window, the legacy rows stay written while the local rollback runs.
            await transaction.CommitAsync(ct);
            await localTx.CommitAsync(ct);

            stopwatch.Stop();
            _logger.LogDebug("[LegacyGateway] تراکنش [{EntityName} - ID: {EntityId}] کاملاً موفق بود. کل زمان: {ElapsedMs}ms", entityName, entityId, stopwatch.ElapsedMilliseconds);
        }
        catch (SqlException sqlEx)
        {
            // The rollbacks receive the same token as the work. If that token is already
            // cancelled, the rollback call itself can throw instead of completing.
            await transaction.RollbackAsync(ct);
            await localTx.RollbackAsync(ct);
            stopwatch.Stop();
            _logger.LogError(sqlEx, "[LegacyGateway] خطای SQL در حین عملیات [{EntityName} - ID: {EntityId}]. تراکنش در دلفی و دات‌نت Rollback شد. زمان: {ElapsedMs}ms. پیام: {Message}", entityName, entityId, stopwatch.ElapsedMilliseconds, sqlEx.Message);
            // The SQL error is wrapped in a plain Exception that carries only its message. Callers
            // therefore cannot catch SqlException from this method, and the original error is kept
            // only in the log entry above.
            throw new Exception($"خطا در ارتباط با دیتابیس قدیمی. تمام عملیات لغو شد. احتمالاً یک فرم باز در برنامه حسابداری مانع این کار است.\nجزئیات: {sqlEx.Message}");
        }

        catch (Exception ex)
        {
            await transaction.RollbackAsync(ct);
            await localTx.RollbackAsync(ct);
            stopwatch.Stop();
            _logger.LogWarning(ex, "[LegacyGateway] خطای نرم‌افزاری یا تداخل همزمانی در [{EntityName} - ID: {EntityId}]. تراکنش در دلفی و دات‌نت Rollback شد. زمان: {ElapsedMs}ms", entityName, entityId, stopwatch.ElapsedMilliseconds);
            // Non-SQL failures, including cancellation and errors from the local save, are
            // rethrown unchanged after both rollbacks.
            throw;
        }
    }
    /// <summary>
    /// Writes the reception header into TblHdrAnbar, keyed by the manifest's LegacyBarnamehId.
    /// LegacyBarnamehId must have a value, or .Value throws before any write. The existence check
    /// also looks at TblHdrBarnameh. When the id is already used there, the code takes the update
    /// path, and that update only touches TblHdrAnbar.
    /// </summary>
    public async Task UpsertReceptionToLegacyAsync(CargoManifest manifest, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // Weight: equivalent to Delphi's SumWght - total, always deduct packaging
            // gross positive values
            var totalBruto = manifest.Receptions
                .SelectMany(r => r.Items)
                .Sum(x => x.Quantity);

            // totalNet and totalCmdt are computed the same way as totalBruto: the plain sum of
            // item quantities across all receptions. An empty manifest gives 0.
            var totalNet = manifest.Receptions
                .SelectMany(r => r.Items)
                .Sum(x => x.Quantity);

            var totalCmdt = manifest.Receptions
                .SelectMany(r => r.Items)
                .Sum(x => x.Quantity);

            // Check if header exists in Barnameh or Warehouse (بر اساس لاجستیک ماشین)
            var existsSql = @"SELECT COUNT(1) FROM (
                SELECT ID FROM dbo.TblHdrBarnameh WITH (UPDLOCK, ROWLOCK) WHERE ID = @Id
                UNION ALL
                SELECT ID FROM dbo.TblHdrAnbar WITH (UPDLOCK, ROWLOCK) WHERE ID = @Id
            ) t";
            // UPDLOCK is held until the shared transaction ends. That stops two concurrent upserts
            // for the same id from both seeing count 0 and both inserting.
            var exists = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(existsSql, new { Id = manifest.LegacyBarnamehId.Value }, transaction: transaction, cancellationToken: ct));

            // خواندن کننده و راننده
            string? driverName = null;
            string? companyName = null;
            if (manifest.Drivers != null && manifest.Drivers.Any())
            {
                // Only the first driver is written. A name with an empty part is trimmed, so "Ali
                // " becomes "Ali".
                var d = manifest.Drivers.First();
                driverName = $"{d.FirstName} {d.LastName}".Trim();
            }
            if (manifest.Customer != null)
            {
                companyName = manifest.Customer.Name;
            }

            if (existsSql != null && exists == 0)
            {
                var insertSql = @"
                    INSERT INTO dbo.TblHdrAnbar (ID, RecType, RecCode, LUpdTime, 
                        PlateOrCont, SumWght, ContCmdt, CustName, DrvName, MachStat, 
                        PrevPlat, NextPlat)
                    VALUES (@LegacyId, @RecType, @RecCode, @Ts,
                        @Plate, @Net, @Cmdt, @Customer, @DrvName, 1,
                        @PrevPlat, @NextPlat)";

                // Plates longer than 3 characters lose their first three, so "12A34567" is stored
                // as "34567". Plates of 3 characters or fewer are stored as they are. PlateNumber
                // must not be null, because its Length is read directly.
                await connection.ExecuteAsync(new CommandDefinition(insertSql, new
                {
                    LegacyId = manifest.LegacyBarnamehId.Value,
                    Plate = manifest.PlateNumber.Length > 3 ? manifest.PlateNumber.Substring(3) : manifest.PlateNumber,
                    RecType = manifest.RecType,
                    RecCode = manifest.ReceptionCode?.ToString() ?? "0",
                    Net = totalNet,
                    Cmdt = totalCmdt,
                    Customer = companyName,
                    DrvName = driverName,
                    Ts = manifest.EntryTime,
                    PrevPlat = manifest.PreviousPlateNumber == null ? null : (manifest.PreviousPlateNumber.Length > 3 ? manifest.PreviousPlateNumber.Substring(3) : manifest.PreviousPlateNumber),
                    NextPlat = manifest.NextPlateNumber == null ? null : (manifest.NextPlateNumber.Length > 3 ? manifest.NextPlateNumber.Substring(3) : manifest.NextPlateNumber)
                }, transaction: transaction, cancellationToken: ct));
            }
            else if (existsSql != null)
            {
                // The update overwrites every mapped column, including MachStat, which is set to 1
                // here as it is on insert.
                var updateSql = @"
                    UPDATE dbo.TblHdrAnbar
                    SET PlateOrCont = @Plate, RecType = @RecType, RecCode = @RecCode,
                        SumWght = @Net, ContCmdt = @Cmdt, 
                        CustName = @Customer, DrvName = @DrvName,
                        LUpdTime = @Ts, MachStat = 1,
                        PrevPlat = @PrevPlat, NextPlat = @NextPlat
                    WHERE ID = @LegacyId";

                await connection.ExecuteAsync(new CommandDefinition(updateSql, new
                {
                    LegacyId = manifest.LegacyBarnamehId.Value,
                    Plate = manifest.PlateNumber.Length > 3 ? manifest.PlateNumber.Substring(3) : manifest.PlateNumber,
                    RecType = manifest.RecType,
                    RecCode = manifest.ReceptionCode?.ToString() ?? "0",
                    Net = totalNet,
                    Cmdt = totalCmdt,
                    Customer = companyName,
                    DrvName = driverName,
                    Ts = manifest.EntryTime,
                    PrevPlat = manifest.PreviousPlateNumber == null ? null : (manifest.PreviousPlateNumber.Length > 3 ? manifest.PreviousPlateNumber.Substring(3) : manifest.PreviousPlateNumber),
                    NextPlat = manifest.NextPlateNumber == null ? null : (manifest.NextPlateNumber.Length > 3 ? manifest.NextPlateNumber.Substring(3) : manifest.NextPlateNumber)
                }, transaction: transaction, cancellationToken: ct));
            }

        }, "CargoReception", manifest.Id, ct);
    }


    /// <summary>
    /// Writes the dispatch header to TblHdrBarnameh and replaces its item rows. productLegacyIds
    /// maps a local product id to the legacy commodity code. A product that is missing from the
    /// map, or mapped to a value of 0 or less, is written with code 0.
    /// </summary>
    public async Task UpsertDispatchToLegacyAsync(CargoDispatch dispatch, Dictionary<int, int> productLegacyIds, CancellationToken ct)
    {
        // productLegacyIds passed from Handler (already computed there)
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // دریافت طرف حساب صندوق از تنظیمات
            var legacyCodes = await _globalSettingService.GetValueAsync("Legacy.SystemCodes", new LegacySystemCodesDto(), CancellationToken.None);
            int debtAccountLegacyId = legacyCodes.DebtAccount.Id;
            string debtAccountTitle = legacyCodes.DebtAccount.Title;

            var existsSql = @"SELECT COUNT(1) FROM dbo.TblHdrBarnameh WITH (UPDLOCK, ROWLOCK) WHERE ID = @Id";
            // This check and the writes in this method are not given ct, so they cannot be
            // cancelled once started. The UPDLOCK serialises concurrent upserts of the same id, as
            // it does in the reception method.
            var exists = await connection.ExecuteScalarAsync<int>(
                new CommandDefinition(existsSql, new { Id = dispatch.LegacyBarnamehId.Value }, transaction: transaction));

            // Extract customer and driver info (use safe navigation with defaults)
            var customerInfo = dispatch.Customer?.FullName ?? "";

            // Get first driver with null-safe handling
            Quanobex.Trading.Core.Entities.CargoDriver? firstDriver = null;
            if (dispatch.Drivers != null && dispatch.Drivers.Count > 0)
            {
                firstDriver = dispatch.Drivers.First();
            }
            // A missing first or last name yields a leading or trailing space here, because this
            // value is not trimmed the way the reception driver name is.
            var driverInfo = firstDriver != null
                ? $"{(firstDriver.FirstName) ?? ""} {(firstDriver.LastName) ?? ""}"
                : "";

            // Read transport truck plate (اگر MachType = 'REN_TRK' است)
            string? transportTruckPlate = null;
            // The transport truck plate is taken only for RenoTruck dispatches. Every other type
            // writes NULL to TrnsMachAno.
            if (dispatch.TransMachType == TransMachType.RenoTruck)
                transportTruckPlate = firstDriver?.VehiclePlate;

            // Determine StrType for Delphi report: 1=BILL(normal), 3=DEHAGHE(kheyrieh/FreeZone)
            int strTypeForDelphi = (dispatch.RecType == RecType.Free) ?
                RecType.DehagheStore :
                RecType.Normal;

            if (exists == 0)
            {
                var insertSql = @"
                    INSERT INTO dbo.TblHdrBarnameh (ID, RecType, LUpdTime, 
                        LoadType, PlateOrCont, CargoAmnt, ItemAmnt, ItemCmdt,
                        CoName, MachStat, StrType, 
                        MabdaCode, MaghsadCode, MaghsadDesc, MabdaDesc,
                        Description, DrvName, DrvAno, DrvIDentity, DrvCode,
                        TrnsMach, TrnsMachAno,
                        PrevPlat, NextPlat, DebtAccounCode, DebtAccounDesc)
                    VALUES (@LegacyId, @RecType, @Ts,
                        1, @Plate, @Net, @Total, @Cmdt,
                        @Customer, 2, @StrType,
                        @MabdaCode, @MaghsadCode, @MaghsadDesc, @MabdaDesc,
                        '', @DrvName, @DrvAno, @DrvIDentity, @DrvCode,
                        @TrnsMach, @TrnsMachAno,
                       @PrevPlat,  @NextPlat, @DebtAccounCode, @DebtAccounDesc)";

                // A code of 0 and a null code both go in as NULL for MabdaCode and MaghsadCode,
                // and DrvCode is NULL when there is no driver or no code. TrnsMach falls back to
                // TruckNormal when no type is set.
                await connection.ExecuteAsync(new CommandDefinition(insertSql, new
                {
                    LegacyId = dispatch.LegacyBarnamehId.Value,
                    Plate = dispatch.PlateNumber,
                    RecType = dispatch.RecType,
                    Net = dispatch.TotalWeight,
                    Total = dispatch.TotalWeight,
                    Cmdt = dispatch.TotalWeight,
                    Customer = customerInfo,
                    Ts = dispatch.EntryTime,

                    MabdaCode = (dispatch.MabdaCode.HasValue && dispatch.MabdaCode != 0) ? dispatch.MabdaCode.Value : (object)DBNull.Value,
                    MaghsadCode = (dispatch.MaghsadCode.HasValue && dispatch.MaghsadCode != 0) ? dispatch.MaghsadCode.Value : (object)DBNull.Value,
                    MaghsadDesc = dispatch.MaghsadDesc ?? "",
                    MabdaDesc = dispatch.MabdaDesc ?? "",
                    DrvName = driverInfo,
                    DrvAno = firstDriver?.Ano ?? "",
                    DrvIDentity = firstDriver?.GuildId ?? "",
                    DrvCode = (firstDriver?.Code.HasValue == true) ? firstDriver.Code.Value : (object)DBNull.Value,
                    TrnsMach = dispatch.TransMachType ?? TransMachType.TruckNormal,
                    PrevPlat = (dispatch.PreviousPlateNumber ?? "").Length > 3 ? dispatch.PreviousPlateNumber!.Substring(3) : dispatch.PreviousPlateNumber,
                    NextPlat = (dispatch.NextPlateNumber ?? "").Length > 3 ? dispatch.NextPlateNumber!.Substring(3) : dispatch.NextPlateNumber,
                    // StrType درست از mapping
                    StrType = strTypeForDelphi,

                    //  TrnsMachAno: فقط برای REN_TRK - ANOSerial از TblMashin
                    TrnsMachAno = (dispatch.TransMachType == TransMachType.RenoTruck && !string.IsNullOrEmpty(transportTruckPlate))
                        ? (object)transportTruckPlate
                        : DBNull.Value,

                    // Debt info کاملاً ساده و مشخص — جدول: برای تخفیف تجمعی و استخراج صورت حساب نهائی در دلفی
                    DebtAccounCode = debtAccountLegacyId,
                    DebtAccounDesc = debtAccountTitle
                }, transaction: transaction));

                // Insert items
                foreach (var item in dispatch.Items)
                {
                    // Every item row gets the dispatch's own local Id as BarnHitmID, so a dispatch
                    // with several items writes the same BarnHitmID repeatedly.
                    var barnId = ((Quanobex.Shared.Kernel.Domain.BaseEntity)dispatch).Id;
                    // Quantity is truncated toward zero, so 12.9 tons is written as 12.
                    var tonnage = (int)item.Quantity;

                    var itemSql = @"
                        INSERT INTO dbo.TblItemsBarnameh (BarnHitmID, BarnID, CmdtCode, Wght, LoadType)
                        VALUES (@BarnHitmID, @BarnID, @CmdtCode, @Wght, 1)";

                    // Product code برای دلفی:
                    // productLegacyIds[sourceProductId] = warehouse.FundNSerial → UIGlobal.ProductCode → UIPageConfig.SERIAL
                    // اگر lookup نشد (FundNSerial=0): هشدار در سمت Handler لاگ زده میشود
                    var legacyCode = productLegacyIds.TryGetValue(item.ProductId, out var mapped) && mapped > 0
                        ? mapped
                        : 0;

                    await connection.ExecuteAsync(new CommandDefinition(itemSql, new
                    {
                        BarnHitmID = barnId,
                        BarnID = dispatch.LegacyBarnamehId.Value,
                        CmdtCode = legacyCode,
                        Wght = tonnage
                    }, transaction: transaction));
                }
            }
            else
            {
                // The update path rewrites the header, then deletes and re-inserts all items.
                // Items removed locally therefore disappear from the legacy side as well.
                var updateSql = @"
                    UPDATE dbo.TblHdrBarnameh
                    SET PlateOrCont = @Plate, RecType = @RecType,
                        CargoAmnt = @Net, ItemAmnt = @Total, ItemCmdt = @Cmdt,
                        CoName = @Customer, StrType = @StrType, MachStat = 2,
                        MabdaCode = @MabdaCode, MaghsadCode = @MaghsadCode,
                        MabdaDesc = @MabdaDesc, MaghsadDesc = @MaghsadDesc,
                        DrvName = @DrvName, DrvAno = @DrvAno, DrvIDentity = @DrvIDentity, DrvCode = @DrvCode,
                        TrnsMach = @TrnsMach, TrnsMachAno = @TrnsMachAno,
                        PrevPlat = @PrevPlat, NextPlat = @NextPlat,
                        DebtAccounCode = @DebtAccounCode, DebtAccounDesc = @DebtAccounDesc,
                        LUpdTime = @Ts
                    WHERE ID = @LegacyId";

                await connection.ExecuteAsync(new CommandDefinition(updateSql, new
                {
                    LegacyId = dispatch.LegacyBarnamehId.Value,
                    Plate = dispatch.PlateNumber,
                    RecType = dispatch.RecType,
                    Net = dispatch.TotalWeight,
                    Total = dispatch.TotalWeight,
                    Cmdt = dispatch.TotalWeight,
                    Customer = customerInfo,
                    Ts = dispatch.EntryTime,

                    MabdaCode = (dispatch.MabdaCode.HasValue && dispatch.MabdaCode != 0) ? dispatch.MabdaCode.Value : (object)DBNull.Value,
                    MaghsadCode = (dispatch.MaghsadCode.HasValue && dispatch.MaghsadCode != 0) ? dispatch.MaghsadCode.Value : (object)DBNull.Value,
                    MaghsadDesc = dispatch.MaghsadDesc ?? "",
                    MabdaDesc = dispatch.MabdaDesc ?? "",
                    DrvName = driverInfo,
                    DrvAno = firstDriver?.Ano ?? "",
                    DrvIDentity = firstDriver?.GuildId ?? "",
                    DrvCode = (firstDriver?.Code.HasValue == true) ? firstDriver.Code.Value : (object)DBNull.Value,
                    TrnsMach = dispatch.TransMachType ?? TransMachType.TruckNormal,
                    PrevPlat = (dispatch.PreviousPlateNumber ?? "").Length > 3 ? dispatch.PreviousPlateNumber!.Substring(3) : dispatch.PreviousPlateNumber,
                    NextPlat = (dispatch.NextPlateNumber ?? "").Length > 3 ? dispatch.NextPlateNumber!.Substring(3) : dispatch.NextPlateNumber,
                    StrType = strTypeForDelphi,

                    // TrnsMachAno: فقط برای REN_TRK
                    TrnsMachAno = (dispatch.TransMachType == TransMachType.RenoTruck && !string.IsNullOrEmpty(transportTruckPlate))
                        ? (object)transportTruckPlate
                        : DBNull.Value,

                    DebtAccounCode = debtAccountLegacyId,
                    DebtAccounDesc = debtAccountTitle
                }, transaction: transaction));

                // The delete must run before the re-insert below, or the new rows would sit beside
                // the old ones for the same BarnID.
                var deleteItemsSql = @"DELETE FROM dbo.TblItemsBarnameh WHERE BarnID = @BarnID";

                await connection.ExecuteAsync(new CommandDefinition(deleteItemsSql,
                    new { BarnID = dispatch.LegacyBarnamehId.Value }, transaction: transaction));

                // Insert updated items
                foreach (var item in dispatch.Items)
                {
                    var barnId = ((Quanobex.Shared.Kernel.Domain.BaseEntity)dispatch).Id;
                    var tonnage = (int)item.Quantity;

                    var itemSql = @"
                        INSERT INTO dbo.TblItemsBarnameh (BarnHitmID, BarnID, CmdtCode, Wght, LoadType)
                        VALUES (@BarnHitmID, @BarnID, @CmdtCode, @Wght, 1)";

                    var legacyCode = productLegacyIds.TryGetValue(item.ProductId, out var mapped) && mapped > 0
                        ? mapped
                        : 0;

                    await connection.ExecuteAsync(new CommandDefinition(itemSql, new
                    {
                        BarnHitmID = barnId,
                        BarnID = dispatch.LegacyBarnamehId.Value,
                        CmdtCode = legacyCode,
                        Wght = tonnage
                    }, transaction: transaction));
                }
            }
        }, "CargoDispatch", dispatch.Id, ct);
    }
    /// <summary>
    /// Upserts the HdrPardar invoice header and its TblItmsPard lines. Headers listed in
    /// deletedLegacyPardarIds are removed first, in the same transaction. cashAccountId,
    /// storeAccountId, and the worker and discount values read below are not written by this
    /// method.
    /// </summary>
    public async Task UpsertSalesInvoiceToLegacyAsync(
        SalesInvoice invoice,
        List<int> deletedLegacyPardarIds,
        int cashSalesPersonId,
        string cashSalesTitle,
        int cashAccountId,
        int storeAccountId,
        int transferPersonId,
        CancellationToken ct)
    {
        // Both settings reads run before any connection is opened, so they fall outside the
        // transactions.
        bool directPosPayment = await _settingService.GetValueAsync<bool>(
            "SalesInvoice.DirectPosPayment", false, ct);

        // Read system codes from settings
        var sysCodes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>(
            "Legacy.SystemCodes", new LegacySystemCodesDto(), ct);

        var workerAccountId = sysCodes.WorkerAccount.Id;
        var workerTitle = sysCodes.WorkerAccount.Title;
        var discountAccountId = sysCodes.DiscountAccount.Id;

        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // An empty list is skipped because an empty IN list would be invalid SQL. Dapper
            // expands the list into one parameter per id.
            if (deletedLegacyPardarIds.Count > 0)
            {
                var deleteSql = @"DELETE FROM dbo.HdrPardar WHERE ID IN @Ids";
                await connection.ExecuteAsync(new CommandDefinition(deleteSql,
                    new { Ids = deletedLegacyPardarIds }, transaction: transaction));
            }

            // A positive LegacyPardarId means the header already exists and is updated. Null or 0
            // inserts it, using LegacyPardarId ?? 0 as the ID.
            if (invoice.LegacyPardarId.HasValue && invoice.LegacyPardarId > 0) 
            {
                var updateSql = @"UPDATE dbo.HdrPardar
                      SET PardType = 1, StrType = @StrType,
                          PardNo = @PardNo, PardDate = @PardDate, PardTime = @PardTime,
                          NetoPardCode = @NetoPardCode, MashPardCode = @MashPardCode,
                          ShipPardCode = @ShipPardCode,
                          CustCode = @CustCode, CustName = @CustName,
                          InvrCode = @InvrCode, InvrName = @InvrName,
                          DeputPers = @SalesPersonLegacyId,
                          DeputName = @SalesPersonName,
                          NetTotlValu = @NetTotlValu,
                          ValuSale = @SubTotal, ValuOther = @TaxAmount,
                          TotlRiali = @TotalAmount, RegsUserCode = @RegsUserCode,
                          DeptCode = CASE WHEN @DeptCode = 9999 THEN 1 ELSE @DeptCode END,
                          DeptDesc = CASE WHEN @DeptDesc = '' THEN 'بار' ELSE @DeptDesc END,
                          Regstitm = @Regstitm,
                          Optinfo = @Optinfo,
                          PardSubj = @PardSubj,
                          PardInfo = @PardInfo,
                          PluginDesc = @PluginDesc,
                          AllHealthDesc = @AllHealthDesc,
                          TrhlDesc = @TrhlDesc,
                          IsmSrt1 = @IsmSrt1,
                          DriverCode = @DriverCode,
                          DriverPelak = @DriverPelak,
                          DriverName = @DriverName,
                          TitrType = @TitrType,
                          PackType = @PackType
                      WHERE ID = @LegacyPardarId";

                // Dates are written as text in the current culture's calendar. For example,
                // 2024-03-05 14:07:09 becomes "20240305" and "140709".
                await connection.ExecuteAsync(new CommandDefinition(updateSql, new
                {
                    LegacyPardarId = invoice.LegacyPardarId.Value,
                    PardNo = invoice.LegacyPardarNumber ?? 0,
                    PardDate = invoice.InvoiceDate.ToString("yyyyMMdd"),
                    PardTime = invoice.InvoiceDate.ToString("HHmmss"),
                    NetoPardCode = directPosPayment ? invoice.LegacyPardarId.Value : 0,
                    MashPardCode = invoice.Barnameh?.LegacyBarnamehId ?? 0,
                    ShipPardCode = invoice.Barnameh?.LegacyBarnamehId ?? 0,
                    CustCode = invoice.Customer?.CustCode ?? 0,
                    CustName = invoice.Customer?.FullName ?? "",
                    InvrCode = invoice.Warehouse?.UIPageWhr?.ServerCode ?? 0,
                    InvrName = invoice.Warehouse?.Name ?? "",
                    SalesPersonLegacyId = cashSalesPersonId,
                    SalesPersonName = string.IsNullOrEmpty(invoice.SalesPersonName) ? cashSalesTitle : invoice.SalesPersonName,
                    StrType = 0,
                    NetTotlValu = invoice.TotalAmount,
                    SubTotal = invoice.SubTotal,
                    TaxAmount = invoice.TaxAmount,
                    TotalAmount = invoice.TotalAmount,
                    RegsUserCode = transferPersonId,
                    DeptCode = 1,
                    DeptDesc = "بار",
                    Regstitm = invoice.ModifiedAt ?? DateTime.Now,
                    Optinfo = "F3",
                    PardSubj = invoice.StoreName ?? "فروش فروشگاهی",
                    PardInfo = invoice.Barnameh?.DriverFullName ?? invoice.DriverName ?? "",
                    PluginDesc = invoice.Barnameh?.SelectedPlugin,
                    AllHealthDesc = invoice.Barnameh?.AllHealthDocName,
                    TrhlDesc = invoice.Barnameh?.BillOfLadingDesc,
                    IsmSrt1 = directPosPayment ? 1 : 0,
                    DriverCode = invoice.Barnameh?.Drivers?.FirstOrDefault()?.Code,
                    DriverPelak = invoice.Barnameh?.Drivers?.FirstOrDefault()?.VehiclePlate,
                    DriverName = invoice.Barnameh?.DriverFullName ?? invoice.DriverName,
                    TitrType = (string?)(invoice.StoreName == "قضا" ? "TA" : (invoice.StoreName == "هیلاچی" ? "HA" : null)),
                    PackType = (string?)(invoice.StoreName == "قضا" ? "+1" : (invoice.StoreName == "هیلاچی" ? "+2" : null))
                }, transaction: transaction));
            }
            else
            {
                // INSERT
                var insertSql = @"INSERT INTO dbo.HdrPardar (
                              ID, PardType, StrType, PardNo, PardDate, PardTime,
                              NetoPardCode, MashPardCode, ShipPardCode,
                              CustCode, CustName, InvrCode, InvrName,
                              DeputPers, DeputName, NetTotlValu, ValuSale, ValuOther, TotlRiali,
                              RegsUserCode, DeptCode, DeptDesc, Regstitm, Optinfo,
                              PardSubj, PardInfo, PluginDesc, AllHealthDesc, TrhlDesc, IsmSrt1,
                              DriverCode, DriverPelak, DriverName, TitrType, PackType)
                          VALUES (
                              @LegacyPardarId, 1, @StrType, @PardNo, @PardDate, @PardTime,
                              @NetoPardCode, @MashPardCode, @ShipPardCode,
                              @CustCode, @CustName, @InvrCode, @InvrName,
                              @SalesPersonLegacyId, @SalesPersonName, @NetTotlValu, @SubTotal, @TaxAmount, @TotalAmount,
                              @RegsUserCode, @DeptCode, @DeptDesc, @Regstitm, 'F3',
                              @PardSubj, @PardInfo, @PluginDesc, @AllHealthDesc, @TrhlDesc, @IsmSrt1,
                              @DriverCode, @DriverPelak, @DriverName, @TitrType, @PackType)";

                await connection.ExecuteAsync(new CommandDefinition(insertSql, new
                {
                    LegacyPardarId = invoice.LegacyPardarId ?? 0,
                    PardNo = invoice.LegacyPardarNumber ?? 0,
                    PardDate = invoice.InvoiceDate.ToString("yyyyMMdd"),
                    PardTime = invoice.InvoiceDate.ToString("HHmmss"),
                    NetoPardCode = directPosPayment ? invoice.LegacyPardarId ?? 0 : 0,
                    MashPardCode = invoice.Barnameh?.LegacyBarnamehId ?? 0,
                    ShipPardCode = invoice.Barnameh?.LegacyBarnamehId ?? 0,
                    CustCode = invoice.Customer?.CustCode ?? 0,
                    CustName = invoice.Customer?.FullName ?? "",
                    InvrCode = invoice.Warehouse?.UIPageWhr?.ServerCode ?? 0,
                    InvrName = invoice.Warehouse?.Name ?? "",
                    SalesPersonLegacyId = cashSalesPersonId,
                    SalesPersonName = string.IsNullOrEmpty(invoice.SalesPersonName) ? cashSalesTitle : invoice.SalesPersonName,
                    StrType = 0,
                    NetTotlValu = invoice.TotalAmount,
                    SubTotal = invoice.SubTotal,
                    TaxAmount = invoice.TaxAmount,
                    TotalAmount = invoice.TotalAmount,
                    RegsUserCode = transferPersonId,
                    DeptCode = 1,
                    DeptDesc = "بار",
                    Regstitm = invoice.CreatedAt,
                    PardSubj = invoice.StoreName ?? "فروش فروشگاهی",
                    PardInfo = invoice.Barnameh?.DriverFullName ?? invoice.DriverName ?? "",
                    PluginDesc = invoice.Barnameh?.SelectedPlugin,
                    AllHealthDesc = invoice.Barnameh?.AllHealthDocName,
                    TrhlDesc = invoice.Barnameh?.BillOfLadingDesc,
                    IsmSrt1 = directPosPayment ? 1 : 0,
                    DriverCode = invoice.Barnameh?.Drivers?.FirstOrDefault()?.Code,
                    DriverPelak = invoice.Barnameh?.Drivers?.FirstOrDefault()?.VehiclePlate,
                    DriverName = invoice.Barnameh?.DriverFullName ?? invoice.DriverName,
                    TitrType = (string?)(invoice.StoreName == "قضا" ? "TA" : (invoice.StoreName == "هیلاچی" ? "HA" : null)),
                    PackType = (string?)(invoice.StoreName == "قضا" ? "+1" : (invoice.StoreName == "هیلاچی" ? "+2" : null))
                }, transaction: transaction));
            }

            var itemSql = @"INSERT INTO dbo.TblItmsPard (
                            PardHitmID, PardID, ItmsCode, PishAmnt
                        ) VALUES (
                            @PardHitmID, @PardID, @ItmsCode, @PishAmnt
                        )";

            // Only active items (never deleted items)
            var activeItems = invoice.Items
                .Where(i => !i.IsDeleted)
                .ToList();

            foreach (var itemEntity in activeItems)
            {
                // The local line Id is used as the legacy PardHitmID both for insert and for
                // update. Each existing line is therefore matched by its own local Id.
                var itemId = ((Quanobex.Shared.Kernel.Domain.BaseEntity)itemEntity).Id;
                var legacyHitmId = itemEntity.LegacyPardarHitmId ?? 0;

                if (legacyHitmId == 0)
                {
                    // INSERT
                    await connection.ExecuteAsync(new CommandDefinition(itemSql, new
                    {
                        // Items
                        PardHitmID = itemId,
                        PardID = invoice.LegacyPardarId,
                        PishAmnt = (int)itemEntity.Quantity,
                        ItmsCode = itemEntity.Product?.LegacyCode ?? 0
                    }, transaction: transaction));
                    // Stamping the id here makes the next sync take the update path. The stamp is
                    // persisted by the SaveChangesAsync call in the wrapper, and only if both
                    // sides commit.
                    itemEntity.SetLegacyPardarHitmId(itemId);
                }
                else
                {
                    // Delphi line-by-line sync: UPDATE اگر موجود باشد
                    var updateItemSql = @"UPDATE dbo.TblItmsPard
                          SET PardID = @PardID, ItmsCode = @ItmsCode, PishAmnt = @PishAmnt
                          WHERE PardHitmID = @PardHitmID";

                    await connection.ExecuteAsync(new CommandDefinition(updateItemSql, new
                    {
                        PardHitmID = itemId,
                        PardID = invoice.LegacyPardarId,
                        PishAmnt = (int)itemEntity.Quantity,
                        ItmsCode = itemEntity.Product?.LegacyCode ?? 0
                    }, transaction: transaction));
                }
            }
        }, "SalesInvoice", invoice.Id, ct);
    }
    /// <summary>
    /// Non-cash, non-discount transactions and transactions with amount 0 or less normally go on to
    /// the bank branch below. The exception is an outgoing cheque, which is written only to
    /// PayPardar and returns early. A discount with amount 0 or less also falls through, and it
    /// takes the cash/discount item branch.
    /// </summary>
    public async Task UpsertFinancialTransactionToLegacyAsync(FinancialTransaction trx, int cashAccountId, int discountAccountId, int transferPersonId, int? sourceLegacyPardarId, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // فقط برای وصول نقدی و تخفیف (جدول صندوق)
            if ((trx.Method != PaymentMethod.Cash && trx.Method != PaymentMethod.Discount) || trx.Amount <= 0)
            {
                // The cheque row is deleted and then re-inserted with the transaction's own Id,
                // which makes repeated syncs idempotent.
                if (trx.DeptType == PaymentTransaction.Check && trx.Fund == PaymentTransaction.Out)
                {
                    var statusWageMap = new Dictionary<int, ChecksWage>
                    {
                        { (int)CheckStatus.InCartable, ChecksWage.Cartable },
                        { (int)CheckStatus.Passed, ChecksWage.Passed },
                        { (int)CheckStatus.Endorsed, ChecksWage.Transferred },
                        { (int)CheckStatus.Bounced, ChecksWage.NotExecuted },
                        { (int)CheckStatus.Returned, ChecksWage.RejectedOrReturned },
                        { (int)CheckStatus.Cancelled, ChecksWage.RejectedOrReturned }
                    };

                    // A missing status, or one absent from the map, is written as NotExecuted.
                    // Both Returned and Cancelled map to RejectedOrReturned.
                    var chkWage = statusWageMap.TryGetValue(trx.StatusCode ?? 0, out var mapped) ? (int)mapped : (int)ChecksWage.NotExecuted;

                    var deletePayPardarSql = @"DELETE FROM dbo.PayPardar WHERE ID = @Id";
                    await connection.ExecuteAsync(new CommandDefinition(deletePayPardarSql, new { Id = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id }, transaction: transaction, cancellationToken: ct));

                    var insertPayPardarSql = @"INSERT INTO dbo.PayPardar 
                         (ID, HesabCode, PardName, TitrPayer, PardNo, PardDate, PardPrth, TitrAmnt, PardBank, BankShobe, 
                          PardInfo, PardPers, PersName, PardUser, PersUser, PersAxn, PersCode, RecvType, FundType, ChecKind, ChecWage, TreasCode, ChecDate, ChecRief, ChecMony, ChecOwnr )
                         VALUES (@Id, @HesabCode, @PardName, @TitrPayer, @PardNo, @PardDate, @PardPrth, @TitrAmnt, @PardBank, @BankShobe,
                                 @PardInfo, @PardPers, @PersName, @PardUser, @PersUser, @PersAxn, @PersCode, @RecvType, @FundType, @ChecKind, @ChecWage, @TreasCode, @ChecDate, @ChecRef, @ChecMony, @ChecOwnr)";

                    // Deleted transactions keep their row but blank out the account code and
                    // names. The other columns still carry their values.
                    await connection.ExecuteAsync(new CommandDefinition(insertPayPardarSql, new
                    {
                        Id = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                        HesabCode = trx.Deleted ? (object)DBNull.Value : (trx.TargetAccount?.LegacyCode ?? (object)DBNull.Value),
                        PardName = trx.Deleted ? (object)DBNull.Value : (trx.TargetAccount?.Name ?? (object)DBNull.Value),
                        TitrPayer = trx.Deleted ? (object)DBNull.Value : (trx.TargetAccount?.Name ?? (object)DBNull.Value),
                        PardNo = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                        PardDate = trx.LastUpdateAt.ToString("yyyyMMdd"),
                        PardPrth = trx.Description ?? "",
                        TitrAmnt = trx.Amount,
                        PardBank = trx.BankName ?? (trx.TargetAccount?.BankAccount?.BankName ?? (trx.TargetAccount?.Person.Bank.ServerCode ?? (object)DBNull.Value)),
                        BankShobe = trx.BranchName ?? (trx.TargetAccount?.BankAccount?.Branch ?? (trx.TargetAccount?.Person.BankShobe.ServerCode ?? (object)DBNull.Value)),
                        PardInfo = string.IsNullOrEmpty(trx.ReferenceNumber) ? ($"{trx.TargetAccount?.BankAccount?.AccNo ?? trx.TargetAccount?.Person.AccNo}") : trx.ReferenceNumber + " - " + trx.TargetAccount?.BankAccount?.AccNo,
                        PardPers = trx.OwnerCode,
                        PersName = string.IsNullOrEmpty(trx.OwnerName) ? trx.TargetAccount?.Name : trx.OwnerName,
                        PardUser = transferPersonId,
                        PersUser = trx.OwnerCode,
                        PersAxn = transferPersonId,
                        PersCode = trx.OwnerCode,
                        RecvType = (int)PaymentTransaction.Receivable,
                        FundType = (int)PaymentTransaction.Out,
                        ChecKind = trx.ChequeType ?? (trx.TargetAccount?.BankAccount?.AccountType ?? (object)DBNull.Value),
                        ChecWage = chkWage,
                        TreasCode = cashAccountId,
                        ChecDate = trx.DoDate.ToString("yyyyMMdd"),
                        ChecRef = trx.ReferenceNumber ?? (trx.TargetAccount?.BankAccount?.AccNo ?? (object)DBNull.Value),
                        ChecMony = trx.Amount,
                        ChecOwnr = $"{trx.TargetAccount?.BankAccount?.AccName ?? trx.TargetAccount?.Person.AccName}"
                    }, transaction: transaction, cancellationToken: ct));

                    return;
                }
            }

            // 1) حذف هدر از هر دو جدول
            var deleteHdrExtSql = @"DELETE FROM dbo.HdrRecvPay WHERE ID = @Id";
            await connection.ExecuteAsync(new CommandDefinition(deleteHdrExtSql, new { Id = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id }, transaction: transaction, cancellationToken: ct));

            var deleteHdrSql = @"DELETE FROM dbo.HdrPardar WHERE ID = @Id";
            await connection.ExecuteAsync(new CommandDefinition(deleteHdrSql, new { Id = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id }, transaction: transaction, cancellationToken: ct));

            // 2) بازآفرینی هدر والد HdrPardar
            var insertHdrSql = @"INSERT INTO dbo.HdrPardar (
                ID, PardType, PardNo, PardDate, PardTime, PardNoPrev, NetoPardCode, MashPardCode, ShipPardCode,
                CustCode, CustName, InvrCode, InvrName, DeputPers, DeputName, NetTotlValu, ValuSale, ValuOther, TotlRiali,
                PardUser, PardPers, PardAxn, RegsUserCode, DeptCode, DeptDesc, Regstitm, Optinfo, PardSubj,
                PardInfo, PluginDesc, AllHealthDesc, TrhlDesc, IsmSrt1, PersName
            ) VALUES (
                @Id, 4, @PardNo, @PardDate, @PardTime, @PardNoPrev, @NetoPardCode, 0, 0,
                @CustCode, @CustName, 0, 0, @DeputPers, @DeputName, @NetTotlValu, 0, 0, @TotlRiali,
                @PardUser, @PardPers, @PardAxn, @RegsUserCode, @DeptCode, @DeptDesc, @Regstitm, @Optinfo, @PardSubj,
                @PardInfo, '', '', '', @IsmSrt1, @PersName
            )";

            // The header ID and PardNo are both the local transaction Id. IsmSrt1 is 1 only when a
            // source invoice id above 0 is supplied.
            await connection.ExecuteAsync(new CommandDefinition(insertHdrSql, new
            {
                Id = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                PardNo = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                PardDate = trx.LastUpdateAt.ToString("yyyyMMdd"),
                PardTime = trx.LastUpdateAt.ToString("HHmmss"),
                PardNoPrev = sourceLegacyPardarId ?? 0, // ارجاع به فاکتوری که دلفی صدا زده
                NetoPardCode = cashAccountId,
                CustCode = trx.OwnerCode,
                CustName = trx.OwnerName ?? "",
                DeputPers = trx.OwnerCode,
                DeputName = trx.OwnerName ?? "",
                NetTotlValu = trx.Amount,
                TotlRiali = trx.Amount,
                PardUser = transferPersonId,
                PardPers = trx.OwnerCode,
                PardAxn = transferPersonId,
                RegsUserCode = transferPersonId,
                DeptCode = 1102,
                DeptDesc = "بار",
                Regstitm = trx.LastUpdateAt,
                Optinfo = "F3",
                PardSubj = trx.Description ?? "",
                PardInfo = "",
                IsmSrt1 = sourceLegacyPardarId.HasValue && sourceLegacyPardarId > 0 ? 1 : 0,
                PersName = trx.OwnerName ?? ""
            }, transaction: transaction, cancellationToken: ct));

            // 3) بازآفرینی هدر بسط یافته HdrRecvPay
            var insertHdrExtSql = @"INSERT INTO dbo.HdrRecvPay (
                ID, HesabHdrTray, TitrPayer, RecvType, FundType, sepType, RegsUser
            ) VALUES (
                @Id, @HesabHdrTray, @TitrPayer, 4, 1, 1, @RegsUser
            )";

            await connection.ExecuteAsync(new CommandDefinition(insertHdrExtSql, new
            {
                Id = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                HesabHdrTray = cashAccountId,
                TitrPayer = trx.OwnerName ?? "",
                RegsUser = transferPersonId
            }, transaction: transaction, cancellationToken: ct));

            // 4) بازآفرینی آیتم‌ها بر اساس روش پرداخت
            if (trx.Method == PaymentMethod.Cash || trx.Method == PaymentMethod.Discount)
            {
                var chkTypeMap = new Dictionary<PaymentMethod, int>
                {
                    { PaymentMethod.Cash, 1 }, // PaymentTransaction.Cash
                    { PaymentMethod.Discount, 3 } // PaymentTransaction.Rebate
                };
                // The fallback to 1 cannot be reached, because only Cash and Discount get into
                // this branch.
                var chkType = chkTypeMap.TryGetValue(trx.Method, out var mappedChk) ? mappedChk : 1;

                var insertItmSql = @"INSERT INTO dbo.ItemsPard (
                    ID, HesabHdrTray, PardHitmID, TitrPayer, ChecKind, ChecCash, ChecMony, HesabCode, PersCode
                ) VALUES (
                    @Id, @HesabHdrTray, @PardHitmID, @TitrPayer, @ChecKind, @ChecCash, @ChecMony, @HesabCode, @PersCode
                )";

                await connection.ExecuteAsync(new CommandDefinition(insertItmSql, new
                {
                    Id = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                    HesabHdrTray = cashAccountId,
                    PardHitmID = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                    TitrPayer = trx.OwnerName ?? "",
                    ChecKind = chkType,
                    ChecCash = trx.Amount,
                    ChecMony = trx.Amount,
                    HesabCode = trx.Deleted ? 0 : (trx.Method == PaymentMethod.Cash ? cashAccountId : discountAccountId),
                    PersCode = trx.OwnerCode
                }, transaction: transaction, cancellationToken: ct));
            }
            else
            {
                var chkTypeDetailed = new Dictionary<PaymentMethod, int>
                {
                    { PaymentMethod.PosPayment, 6 },
                    { PaymentMethod.DirectDeposit, 2 },
                    { PaymentMethod.InternetTransfer, 7 },
                    { PaymentMethod.Mobile, 5 },
                    { PaymentMethod.BankTransfer, 4 }
                };
                // Methods absent from the map use type 6, the same type as PosPayment.
                var initialChkType = chkTypeDetailed.TryGetValue(trx.Method, out var mappedDetailed) ? mappedDetailed : 6;

                var insertBankTrnSql = @"INSERT INTO dbo.BankTrnsctn (
                    ITMPardID, BillNo, ChecSend, TrnxType, BankShobe, TrnxCode, NetChkCd, 
                    TrnxTime, TrnxDate, TitrPayr, StatDesc, BrthDate
                ) VALUES (
                    @ITMPardID, @BillNo, 1, @TrnxType, @BankShobe, @TrnxCode, @NetChkCd, 
                    @TrnxTime, @TrnxDate, @TitrPayr, @StatDesc, @TrnxDate
                )";

                await connection.ExecuteAsync(new CommandDefinition(insertBankTrnSql, new
                {
                    ITMPardID = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                    BillNo = ((Quanobex.Shared.Kernel.Domain.BaseEntity)trx).Id,
                    TrnxType = trx.Deleted ? 0 : initialChkType,  // 0 = حذف، vs مقدار واقعی
                    BankShobe = trx.BranchName ?? (trx.TargetAccount?.BankAccount?.Branch ?? (trx.TargetAccount?.Person.BankShobe.ServerCode ?? (object)DBNull.Value)), // Numeric ServerCode
                    TrnxCode = trx.ReferenceNumber ?? "",
                    NetChkCd = trx.ReferenceNumber ?? "",
                    TrnxTime = trx.DoDate.ToString("HHmmss"),
                    TrnxDate = trx.DoDate.ToString("yyyyMMdd"),
                    TitrPayr = trx.OwnerName ?? "",
                    StatDesc = "واریز فاکتور (سیک جو)"
                }, transaction: transaction, cancellationToken: ct));
            }

        }, "FinancialTransaction", trx.Id, ct);
    }

    /// <summary>
    /// Always inserts. ID is the entity's primary key, so syncing the same inbound twice collides
    /// on ID if that column is unique.
    /// </summary>
    public async Task UpsertWarehouseInboundToLegacyAsync(WarehouseInbound inbound, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            var sql = @"INSERT INTO dbo.WhrOutRcpt 
                        (ID, Number, PardDate, Description, Invrlink, DrvrPelk, AnoSerl, DrvrCmpy, TransWayCnt, 
                         CustCode, CustName, Drvr, Prsn, ItemCode, ItemName, ItemQty, ItemAmnt, ItemCost, PersName, InvrName)
                        VALUES 
                        (@ID, @Number, @PardDate, @Description, @Invrlink, @DrvrPelk, @AnoSerl, @DrvrCmpy, @TransWayCnt, 
                         @CustCode, @CustName, @Drvr, @Prsn, @ItemCode, @ItemName, @ItemQty, @ItemAmnt, @ItemCost, @PersName, @InvrName)";

            await connection.ExecuteAsync(new CommandDefinition(sql, new
            {
                ID = ((Quanobex.Shared.Kernel.Domain.BaseEntity)inbound).Id,
                Number = (int?)inbound.ID,
                PardDate = inbound.InboundDate.ToString("yyyyMMdd"),
                Description = inbound.Description,
                Invrlink = inbound.Warehouse?.FundNSerial,
                DrvrPelk = !(inbound.IsPrivateCar || inbound.IsRail) && !string.IsNullOrEmpty(inbound.PlateOrContainer) && inbound.PlateOrContainer.Length > 3
                        ? inbound.PlateOrContainer.Substring(3)
                        : inbound.PlateOrContainer,
                AnoSerl = inbound.IsPrivateCar ? "1280" : (inbound.IsRail ? inbound.AnoOrWagonSerial : (!string.IsNullOrEmpty(inbound.PlateOrContainer) && inbound.PlateOrContainer.Length >= 2 ? inbound.PlateOrContainer.Substring(0, 2) : "")),
                DrvrCmpy = inbound.DriverFullName,
                TransWayCnt = (inbound.IsPrivateCar || inbound.IsRail ? (inbound.WagonCount ?? 0) : ((inbound.Customer?.ServerCode ?? 0) == 0 ? 1 : inbound.Customer!.ServerCode)),
                CustCode = inbound.Customer?.ServerCode,
                CustName = inbound.CustomerName,
                Drvr = inbound.DriverFullName,
                Prsn = inbound.CreatedByCode.ToString(),
                ItemCode = inbound.ProductLegacyCode ?? inbound.Product?.LegacyCode,   // ProductLegacyCode snapshot در اولویت — فال‌بک به جدول محصولات
                ItemName = inbound.Product?.Name,
                ItemQty = inbound.Quantity,
                ItemAmnt = inbound.Weight,
                ItemCost = 0,
                PersName = inbound.CreatedBy,
                InvrName = inbound.Warehouse?.NameFromDelphi ?? inbound.Warehouse?.Name
            }, transaction: transaction));

        }, "WarehouseInbound", inbound.Id, ct);
    }

    /// <summary>
    /// An approved or executed request first removes ItemsPard rows with its legacy id, or with the
    /// local Id when there is no legacy id. Nothing is re-inserted here. The FundMove row is
    /// updated only when ServerRequestId is set, and otherwise the call writes nothing.
    /// cashAccountId is not used.
    /// </summary>
    public async Task UpsertFreightPaymentRequestToLegacyAsync(FreightPaymentRequest request, int cashAccountId, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // If approved, delete any existing ItemsPard for this request to prevent duplicates when editing
            if (request.Status == FreightRequestStatus.Approved || request.Status == FreightRequestStatus.Executed)
            {
                var deleteItemsPardSql = @"DELETE FROM dbo.ItemsPard WHERE ID = @Id";
                await connection.ExecuteAsync(new CommandDefinition(deleteItemsPardSql, new { Id = request.ServerRequestId ?? ((Quanobex.Shared.Kernel.Domain.BaseEntity)request).Id }, transaction: transaction, cancellationToken: ct));
            }

            // The total is the sum of approved item amounts. When there are no items,
            // request.Amount is used if it is positive, and otherwise the total is 0.
            var totalAmount = (request.Items != null && request.Items.Count > 0)
                ? request.Items.Sum(i => i.ApprovedAmount)
                : 0;

            if (request.Items != null && request.Items.Count > 0)
            {
                totalAmount = request.Items.Sum(i => i.ApprovedAmount);
            }
            else if (request.Amount > 0)
            {
                totalAmount = request.Amount;
            }

            if (request.ServerRequestId != null) // If it has a legacy wallet ID
            {
                var updateSql = @"UPDATE dbo.FundMove 
                                  SET PardDate = @PardDate, PardTime = @PardTime, CoName = @CoName, 
                                      TotalRial = @TotalRial, RegsDate = @RegsDate, RegsTime = @RegsTime
                                  WHERE PardNO = @ServerRequestId";

                await connection.ExecuteAsync(new CommandDefinition(updateSql, new
                {
                    ServerRequestId = (int)request.ServerRequestId,
                    PardDate = request.RequestDate.ToString("yyyyMMdd"),
                    PardTime = request.RequestDate.ToString("HHmmss"),
                    CoName = request.DriverName, // Or Carrier name
                    TotalRial = totalAmount,
                    RegsDate = request.RequestDate.ToString("yyyyMMdd"),
                    RegsTime = request.RequestDate.ToString("HHmmss")
                }, transaction: transaction, cancellationToken: ct));
            }

            return;
        }, "FreightPaymentRequest", request.Id, ct);
    }

    /// <summary>
    /// Always inserts, like the inbound method. The plate is cut after its first three characters
    /// whenever it is longer than 3, with no vehicle-type exception.
    /// </summary>
    public async Task UpsertWarehouseIssueToLegacyAsync(WarehouseIssue issue, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            var sql = @"INSERT INTO dbo.WhrIssue 
                        (ID, Number, PardDate, Description, Invrlink, AnoSerl, DrvrCmpy, TransWayCnt, 
                         CustCode, CustName, Drvr, DrvrPelk, Prsn, ItemCode, ItemName, ItemQty, ItemAmnt, PersName, InvrName, ComnName)
                        VALUES 
                        (@ID, @Number, @PardDate, @Description, @Invrlink, @AnoSerl, @DrvrCmpy, @TransWayCnt, 
                         @CustCode, @CustName, @Drvr, @DrvrPelk, @Prsn, @ItemCode, @ItemName, @ItemQty, @ItemAmnt, @PersName, @InvrName, @ComnName)";

            await connection.ExecuteAsync(new CommandDefinition(sql, new
            {
                ID = ((Quanobex.Shared.Kernel.Domain.BaseEntity)issue).Id,
                Number = (int?)issue.ID,
                PardDate = issue.IssueDate.ToString("yyyyMMdd"),
                Description = issue.Description,
                Invrlink = issue.Warehouse?.FundNSerial,
                AnoSerl = !string.IsNullOrEmpty(issue.PlateOrContainer) && issue.PlateOrContainer.Length >= 2 ? issue.PlateOrContainer.Substring(0, 2) : "",
                DrvrCmpy = issue.DriverFullName,
                TransWayCnt = (issue.Customer?.ServerCode ?? 0) == 0 ? 1 : issue.Customer!.ServerCode,
                CustCode = issue.Customer?.ServerCode,
                CustName = issue.CustomerName,
                Drvr = issue.DriverFullName,
                DrvrPelk = !string.IsNullOrEmpty(issue.PlateOrContainer) && issue.PlateOrContainer.Length > 3
                        ? issue.PlateOrContainer.Substring(3)
                        : issue.PlateOrContainer,
                Prsn = issue.CreatedByCode.ToString(),
                ItemCode = issue.ProductLegacyCode ?? issue.Product?.LegacyCode,
                ItemName = issue.Product?.Name,
                ItemQty = issue.Quantity,
                ItemAmnt = issue.Weight,
                PersName = issue.CreatedBy,
                InvrName = issue.Warehouse?.NameFromDelphi ?? issue.Warehouse?.Name,
                ComnName = issue.CustomerCommercialName ?? issue.Customer?.CommercialName ?? ""
            }, transaction: transaction, cancellationToken: ct));

        }, "WarehouseIssue", issue.Id, ct);
    }

}
