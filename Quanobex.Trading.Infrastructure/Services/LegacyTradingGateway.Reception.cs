/*
 * Writes a cargo manifest's receptions, weights, freight and payments into the legacy SQL Server
 * tables Barnameh and ParDar, using the connection and transaction that ExecuteInLegacyAsync
 * supplies. First it works out net and gross weight for each item and spreads the manifest freight
 * over the items by net weight. Then, depending on the reception mode, it upserts either one
 * Barnameh row for the whole manifest or one row per item, and stores the returned identity values
 * back on the item entities. Depending on the settlement strategy setting, it also keeps driver
 * freight rows in ParDar and maps each manifest payment to one ParDar row, or two for an internal
 * transfer, saving their ids on the payment so a later run updates those rows instead of inserting
 * new ones.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Utils;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LegacyTradingGateway : ILegacyTradingGateway
{
    /// <summary>
    /// Upserts the manifest into the legacy tables; the "CargoManifest" label and manifest id go to
    /// ExecuteInLegacyAsync with the lambda, and every statement below passes the transaction that
    /// helper supplies.
    /// </summary>
    public async Task UpsertReceptionToLegacyAsync(Core.Entities.CargoManifest manifest, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // A manifest already settled in the legacy system is left alone: the lambda logs a
            // warning with the manifest id and returns before any read or write.
            if (manifest.IsSettledInLegacy)
            {
                _logger.LogWarning("سردفتر {ManifestId} صافی خورده است و همگام‌سازی مجدد آن به دلفی لغو شد.", manifest.Id);
                return;
            }

            // dateT always comes from the creation time, while cdate uses the cargo date when set
            // and falls back to the creation time; both are turned into Persian date strings for
            // the legacy columns.
            var dateT = manifest.CreatedAt.ToPersianDateString();
            var cdate = manifest.CargoDate ?? manifest.CreatedAt;
            var cdatePersian = cdate.ToPersianDateString();
            // The plate comes from the linked vehicle or, without one, from the temporary plate,
            // and is passed through the legacy plate formatter and string conversion before it is
            // used in Barnameh rows and ParDar labels.
            var nomachin = LegacyDataFormatter.ToLegacyPlateFormat(manifest.Vehicle?.PlateNumber ?? manifest.TemporaryVehiclePlate, 10).ToLegacyString();

            // Defaults to "SimpleShipperFreight". Only "DetailedTransferFreight" and
            // "DetailedOperationalFreight" are compared below, so any other value skips all ParDar
            // freight and payment syncing.
            var settlementStrategy = await _settingService.GetValueAsync("CargoReception.FreightAccountingStrategy", "SimpleShipperFreight", ct);

            // Legacy person and account codes for the worker, unloading, driver, cash and transfer
            // counterparties; a freshly constructed DTO is the fallback when the setting is
            // absent.
            var systemCodes = await _globalSettingService.GetValueAsync<Quanobex.Trading.Application.DTOs.Settings.LegacySystemCodesDto>("Legacy.SystemCodes", new(), ct);

            var workerId = systemCodes.WorkerAccount.Id;
            var workerTitle = systemCodes.WorkerAccount.Title;

            var unloadingId = systemCodes.UnloadingAccount.Id;
            var unloadingTitle = systemCodes.UnloadingAccount.Title;

            var driverId = systemCodes.DriverAccount.Id;
            var driverTitle = systemCodes.DriverAccount.Title;

            var cashAccountId = systemCodes.CashAccount.Id;
            var transferPersonId = systemCodes.TransferPerson.Id;

            // Items are flattened in reception order, and that order matters, because the last
            // item in this list absorbs the freight rounding remainder.
            var items = manifest.Receptions.SelectMany(r => r.Items).ToList();
            decimal totalWeight = 0;
            var itemNetWeights = new Dictionary<int, decimal>();
            var itemGrossWeights = new Dictionary<int, decimal>();

            // Net weight subtracts packaging only when both a positive packaging weight and a
            // packaging type are set. Example: gross 1000, quantity 20, packaging 2 gives net 960
            // and recorded gross 1000. Gross 30 with the same packaging gives 30 − 40, clamped to
            // 0.
            foreach (var item in items)
            {
                var gross = item.Weight;
                var hasPackaging = item.PackagingWeight is > 0 && item.PackagingTypeId is not null;
                var net = hasPackaging
                    ? Math.Max(gross - (item.Quantity * item.PackagingWeight.Value), 0)
                    : gross;

                itemNetWeights[item.Id] = net;
                // Gross is recorded only when packaging was subtracted; with no packaging the
                // gross entry is 0 and net equals the raw weight.
                itemGrossWeights[item.Id] = hasPackaging ? gross : 0;
                totalWeight += net;
            }

            var totalFreight = manifest.FreightAmount;
            decimal allocatedFreightSum = 0;
            var itemFreightDict = new Dictionary<int, decimal>();

            // Every item but the last gets its rounded proportional share, and the last gets
            // whatever is left, so the shares always add up exactly to FreightAmount. Example:
            // freight 1000 over three items of equal net weight gives 333, 333 and 1000 − 666 =
            // 334.
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // With a single item the loop only takes this branch, so that item receives the
                // full freight.
                if (i == items.Count - 1)
                {
                    itemFreightDict[item.Id] = totalFreight - allocatedFreightSum;
                }
                else
                {
                    // Shares follow net weight; when the total net weight is zero they follow
                    // quantity instead, and when quantity also sums to zero the ratio is 0, so all
                    // freight falls to the last item.
                    var weightRatio = totalWeight > 0 ? itemNetWeights[item.Id] / totalWeight : (items.Sum(x => x.Quantity) > 0 ? item.Quantity / items.Sum(x => x.Quantity) : 0);
                    // Math.Round with a digit count on decimals uses banker's rounding, so a share
                    // of 2.5 becomes 2 and 3.5 becomes 4; the last item's remainder absorbs the
                    // difference.
                    var alloc = Math.Round(totalFreight * weightRatio, 0);
                    itemFreightDict[item.Id] = alloc;
                    allocatedFreightSum += alloc;
                }
            }

            // Aggregated mode writes one Barnameh row for the whole manifest, with summed quantity
            // and weights. Every other mode goes to the else branch and writes one row per item.
            if (manifest.Mode == ReceptionMode.Aggregated)
            {
                var totalQty = items.Sum(x => x.Quantity);
                var totalNet = items.Sum(x => itemNetWeights[x.Id]);
                var totalGross = items.Sum(x => itemGrossWeights[x.Id]);

                var r1 = manifest.Receptions.FirstOrDefault();
                var sumForosh = 0m;
                if (r1 != null && r1.ContractType == ContractType.Purchase)
                {
                    // The sale total is filled only when the first reception is a Purchase. It
                    // then sums every item across all receptions, taking LineTotal when present
                    // and otherwise net weight times unit price.
                    sumForosh = items.Sum(x => x.LineTotal ?? itemNetWeights[x.Id] * x.UnitPrice);
                }

                // Contract labels for the aggregated row come only from the first reception; with
                // no receptions the switch takes the default branch.
                var typeBar = (manifest.Receptions.FirstOrDefault()?.ContractType switch
                {
                    ContractType.Purchase => "خريداري",
                    ContractType.Partnership => "شراكت",
                    _ => "اماني"
                }).ToLegacyString();

                var typeBar2 = manifest.Receptions.FirstOrDefault()?.ContractType == ContractType.Purchase ? 2 : 1;
                var codeSaheb = manifest.Receptions.FirstOrDefault()?.Source?.LegacyPersonId ?? 0;
                var nameSaheb = (manifest.Receptions.FirstOrDefault()?.Source?.Title ?? manifest.Receptions.FirstOrDefault()?.TemporaryShipperName ?? "نامشخص").Truncate(30).ToLegacyString();

                // Uses the loaded MasterProduct navigation when present and otherwise loads the
                // product by id; with no product the name is empty and the code defaults to 1.
                var master = manifest.MasterProduct ?? await _dbContext.Products.FindAsync(manifest.MasterProductId);
                var typeKala = (master?.Name ?? "").Truncate(30).ToLegacyString();
                var codeKala = master?.LegacyId ?? 1;
                // A non-positive person code becomes NULL. In the SQL, NoPerson = NULL matches no
                // Person row, so ISNULL falls back to the passed shipper name.
                var codeSaheb2 = codeSaheb <= 0 ? null : (int?)codeSaheb;
                var comment2 = (manifest.Description != null ? manifest.Description.Truncate(150).ToLegacyString() : "") ?? "";

                // Link to the first item's LegacyBarnamehId if it exists to maintain unique group cohesion
                var anchorLegacyBarnamehId = items.FirstOrDefault(x => x.LegacyBarnamehId > 0)?.LegacyBarnamehId;

                // One parameter object feeds both the UPDATE and the INSERT. The UPDATE never sets
                // DateR or DateT, so those keep the values from the first insert, and CDate is
                // written into UDate as the modification time.
                var updateParams = new { TypeBar = typeBar, NoMachin = nomachin, DateR = cdatePersian, CodeSaheb = codeSaheb2, NameSaheb = nameSaheb, Tedad = totalQty, WeighC = totalGross, WeighM = totalNet, SafiCost = sumForosh, Keraye = manifest.FreightAmount, Comment = comment2, TypeKAla = typeKala, CodeKala = codeKala, Fi = decimal.Zero, TypeBar2 = typeBar2, CDate = TrueAppTime.TehranTime, DateT = dateT, LegacyId = anchorLegacyBarnamehId };

                // A nullable comparison with null is false, so the row is updated only when some
                // item already carries a positive Barnameh id; every item is then pointed at that
                // same row so the group stays linked to one record.
                if (anchorLegacyBarnamehId > 0)
                {
                    foreach (var item in items) item.LegacyBarnamehId = anchorLegacyBarnamehId;
                    // In the SQL, NameSaheb and TypeKAla prefer the names stored in the legacy
                    // Person and Kala tables for the given codes and fall back to the computed
                    // names; both are cast to VARCHAR(30).
                    await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [Barnameh] SET [TypeBar]=@TypeBar, [NoMachin]=@NoMachin, [CodeSaheb]=@CodeSaheb, 
                        [NameSaheb]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)), 
                        [Tedad]=@Tedad, [WeighC]=@WeighC, [WeighM]=@WeighM, [SafiCost]=CAST(@SafiCost AS MONEY), [Keraye]=CAST(@Keraye AS MONEY), [Comment]=@Comment, 
                        [TypeKAla]=CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKAla) AS VARCHAR(30)), 
                        [Fi]=CAST(@Fi AS MONEY), [TypeBar2]=@TypeBar2, [UDate]=@CDate
                        WHERE [IdKamiun] = @LegacyId", updateParams, transaction, 10);
                }
                else
                {
                    // Inserts the aggregated row with the fixed constants the legacy table expects
                    // and returns SCOPE_IDENTITY, the value the update path later matches against
                    // IdKamiun.
                    var newLegacyId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Barnameh] ([IdPage],[TypeBar],[NoBarname],[NoMachin],[DateR], [CodeSaheb],[NameSaheb],[Tedad],[WeighC],[WeighM], [Keraye], [AnotherCost],[SumForosh],[Darsad],[KomisiunCost], [SafiCost], [Comment],[TagKeraye], [tagKar],[Takhliye], [TypeKAla], [Fi],[IdBaste],[Idspring], [WZ],[Driver], [idkala],[TypeBar2],[CDate],[CId], [UDate], [UId],[DateT]) 
                        VALUES (0, @TypeBar, 0, @NoMachin, @DateR, @CodeSaheb, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)), @Tedad, @WeighC, @WeighM, CAST(@Keraye AS MONEY), 0.00, 0.00, 0, 0.00, CAST(@SafiCost AS MONEY), @Comment, 0, 1.0000, 0.00, CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKAla) AS VARCHAR(30)), CAST(@Fi AS MONEY), 0, 0, 0, NULL, 0, @TypeBar2, @CDate, 1, @CDate, 1, @DateT);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);", updateParams, transaction, 10);

                    // Only the in-memory item entities receive the new id here; nothing in this
                    // method saves the EF context.
                    foreach (var item in items) item.LegacyBarnamehId = newLegacyId;
                }

                // Payment ParDar Sync
                if (settlementStrategy == "DetailedTransferFreight")
                {
                    // Reads the Barnameh id that one of the two branches above has just written to
                    // the first item.
                    var legacyBarnamehId = items.First().LegacyBarnamehId!.Value;
                    var paramPardar = new { IdPage = legacyBarnamehId, NoPerson = driverId, Datec = cdatePersian, NamePerson = driverTitle.ToLegacyString(), TypePar = "پرداخت نقد".ToLegacyString(), Bed = manifest.FreightAmount, Bes = decimal.Zero, HesabNo = cashAccountId, PassStr = "نشده".ToLegacyString(), DateT = cdatePersian, Now = TrueAppTime.TehranTime };
                    // At most one driver freight row is kept per Barnameh row, found by IdPage and
                    // the driver account code, so repeated syncs update that row instead of adding
                    // another.
                    var existingPardar = await connection.LoggedQueryFirstOrDefaultAsync<int?>(_logger, "SELECT TOP 1 [Auto] FROM [ParDar] WHERE [IdPage] = @IdPage AND [NoPerson] = @NoPerson", new { IdPage = legacyBarnamehId, NoPerson = driverId }, transaction);

                    // Positive freight upserts the row; zero or negative freight removes an
                    // existing row, so the ledger never keeps a stale driver freight entry.
                    if (manifest.FreightAmount > 0)
                    {
                        if (existingPardar is not null && existingPardar.Value > 0)
                        {
                            // The update changes only the date, amount and timestamps; the name,
                            // account and pass text keep the values from the original insert.
                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [ParDar] SET
                                    [Datec] = @Datec, [Bed] = CAST(@Bed AS MONEY), [UDate] = @Now, [DateT] = @DateT
                                WHERE [Auto] = @Auto", new { paramPardar.Datec, paramPardar.Bed, paramPardar.Now, paramPardar.DateT, Auto = existingPardar.Value }, transaction);
                        }
                        else
                        {
                            await connection.LoggedExecuteAsync(_logger, @"
                                INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [pass2], [TypePar2], [TypeBank], [NameBank], [CheckNo], [Datecheck])
                                VALUES (@IdPage, @NoPerson, @Datec, @NamePerson, @TypePar, CAST(@Bed AS MONEY), 0, 0, @HesabNo, @PassStr, NULL, 1, 0, @DateT, @Now, @Now, 1, 0, NULL, NULL, NULL, NULL)", paramPardar, transaction);
                        }
                    }
                    else
                    {
                        if (existingPardar.HasValue && existingPardar.Value > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, "DELETE FROM [ParDar] WHERE [Auto] = @Auto", new { Auto = existingPardar.Value }, transaction);
                        }
                    }
                }
            }
            else
            {
                // Per-item mode: each reception supplies its own contract labels and shipper, and
                // each of its items gets its own Barnameh row carrying that item's freight share.
                foreach (var r in manifest.Receptions)
                {
                    var typeBar = (r.ContractType switch
                    {
                        ContractType.Purchase => "خريداري",
                        ContractType.Partnership => "شراكت",
                        _ => "اماني"
                    }).ToLegacyString();

                    var typeBar2 = r.ContractType == ContractType.Purchase ? 2 : 1;
                    var codeSaheb2 = r.Source?.LegacyPersonId ?? 0;
                    var nameSaheb = (r.Source?.Title ?? r.TemporaryShipperName ?? "نامشخص").Truncate(30).ToLegacyString();
                    // Priced contracts carry the item unit price in Fi; only Purchase contracts
                    // also carry a SafiCost total.
                    var isPricedContract = r.ContractType == ContractType.Purchase || r.ContractType == ContractType.Partnership || r.ContractType == ContractType.PricedConsignment;

                    foreach (var item in r.Items)
                    {
                        var codeSaheb = codeSaheb2 <= 0 ? null : (int?)codeSaheb2;
                        var titleItem = !string.IsNullOrWhiteSpace(item.Title) ? item.Title.Truncate(150).ToLegacyString() : "";
                        // These dictionary lookups always find the key, because the dictionaries
                        // were filled from the same receptions' items that this loop walks.
                        var weiC = itemGrossWeights[item.Id];
                        var weiM = itemNetWeights[item.Id];
                        var freight = itemFreightDict[item.Id];
                        var safiCost = decimal.Zero;
                        if (r.ContractType == ContractType.Purchase)
                        {
                            // LineTotal wins when present; otherwise the value is net weight times
                            // unit price, so packaging weight is not charged.
                            safiCost = item.LineTotal ?? weiM * item.UnitPrice;
                        }
                        var typeKala = item.ProductName.Truncate(30).ToLegacyString();
                        var codeKala = item.Product?.LegacyId ?? 1;
                        var fi = isPricedContract ? item.UnitPrice : decimal.Zero;
                        // A missing Barnameh id becomes 0 and sends the item to the insert path.
                        var legacyBarnamehId = item.LegacyBarnamehId ?? 0;

                        var insertParams = new { TypeBar = typeBar, NoMachin = nomachin, DateR = cdatePersian, CodeSaheb = codeSaheb, NameSaheb = nameSaheb, Tedad = item.Quantity, WeighC = weiC, WeighM = weiM, SafiCost = safiCost, Keraye = freight, Comment = titleItem, TypeKAla = typeKala, CodeKala = codeKala, Fi = fi, TypeBar2 = typeBar2, CDate = TrueAppTime.TehranTime, DateT = dateT, LegacyId = item.LegacyBarnamehId };

                        if (legacyBarnamehId > 0)
                        {
                            // The update gets a narrower parameter object with the non-null id; as
                            // in aggregated mode, DateR and DateT are not changed on update.
                            var updateParams = new { insertParams.TypeBar, insertParams.NoMachin, insertParams.CodeSaheb, insertParams.NameSaheb, insertParams.Tedad, insertParams.WeighC, insertParams.WeighM, insertParams.SafiCost, insertParams.Keraye, insertParams.Comment, insertParams.TypeKAla, insertParams.Fi, insertParams.TypeBar2, insertParams.CDate, LegacyId = legacyBarnamehId, insertParams.CodeKala };

                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [Barnameh] SET [TypeBar]=@TypeBar, [NoMachin]=@NoMachin, [CodeSaheb]=@CodeSaheb, 
                                [NameSaheb]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)), 
                                [Tedad]=@Tedad, [WeighC]=@WeighC, [WeighM]=@WeighM, [SafiCost]=CAST(@SafiCost AS MONEY), [Keraye]=CAST(@Keraye AS MONEY), [Comment]=@Comment, 
                                [TypeKAla]=CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKAla) AS VARCHAR(30)), 
                                [Fi]=CAST(@Fi AS MONEY), [TypeBar2]=@TypeBar2, [UDate]=@CDate
                                WHERE [IdKamiun] = @LegacyId", updateParams, transaction, 10);
                        }
                        else
                        {
                            var newLegacyId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                                INSERT INTO [Barnameh] ([IdPage],[TypeBar],[NoBarname],[NoMachin],[DateR], [CodeSaheb],[NameSaheb],[Tedad],[WeighC],[WeighM], [Keraye], [AnotherCost],[SumForosh],[Darsad],[KomisiunCost], [SafiCost], [Comment],[TagKeraye], [tagKar],[Takhliye], [TypeKAla], [Fi],[IdBaste],[Idspring], [WZ],[Driver], [idkala],[TypeBar2],[CDate],[CId], [UDate], [UId],[DateT]) 
                                VALUES (0, @TypeBar, 0, @NoMachin, @DateR, @CodeSaheb, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)), @Tedad, @WeighC, @WeighM, CAST(@Keraye AS MONEY), 0.00, 0.00, 0, 0.00, CAST(@SafiCost AS MONEY), @Comment, 0, 1.0000, 0.00, CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKAla) AS VARCHAR(30)), CAST(@Fi AS MONEY), 0, 0, 0, NULL, 0, @TypeBar2, @CDate, 1, @CDate, 1, @DateT);
                                SELECT CAST(SCOPE_IDENTITY() AS INT);", insertParams, transaction, 10);
                            // Storing the new id on the item is what lets the next sync take the
                            // update path for this item instead of inserting a duplicate row.
                            item.LegacyBarnamehId = newLegacyId;
                        }

                        // Payment ParDar Sync
                        if (settlementStrategy == "DetailedTransferFreight")
                        {
                            // By this point the item holds an id, either carried over from an
                            // earlier sync or assigned just above.
                            var legacyBarnamehId2 = item.LegacyBarnamehId;
                            // In per-item mode the driver row is debited with the item's allocated
                            // freight share, not with the manifest total.
                            var paramPardar = new { IdPage = legacyBarnamehId2, NoPerson = driverId, Datec = cdatePersian, NamePerson = driverTitle.ToLegacyString(), TypePar = "پرداخت نقد".ToLegacyString(), Bed = freight, Bes = decimal.Zero, HesabNo = cashAccountId, PassStr = "نشده".ToLegacyString(), DateT = cdatePersian, Now = TrueAppTime.TehranTime };
                            var existingPardar = await connection.LoggedQueryFirstOrDefaultAsync<int?>(_logger, "SELECT TOP 1 [Auto] FROM [ParDar] WHERE [IdPage] = @IdPage AND [NoPerson] = @NoPerson", new { IdPage = legacyBarnamehId2, NoPerson = driverId }, transaction);

                            // Same upsert-or-delete rule as the aggregated branch, applied per
                            // item: a zero share removes that item's driver freight row.
                            if (freight > 0)
                            {
                                if (existingPardar.HasValue && existingPardar.Value > 0)
                                {
                                    await connection.LoggedExecuteAsync(_logger, @"
                                        UPDATE [ParDar] SET
                                            [Datec] = @Datec, [Bed] = CAST(@Bed AS MONEY), [UDate] = @Now, [DateT] = @DateT
                                        WHERE [Auto] = @Auto", new { paramPardar.Datec, paramPardar.Bed, paramPardar.Now, paramPardar.DateT, Auto = existingPardar.Value }, transaction);
                                }
                                else
                                {
                                    await connection.LoggedExecuteAsync(_logger, @"
                                        INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [pass2], [TypePar2], [TypeBank], [NameBank], [CheckNo], [Datecheck])
                                        VALUES (@IdPage, @NoPerson, @Datec, @NamePerson, @TypePar, CAST(@Bed AS MONEY), 0, 0, @HesabNo, @PassStr, NULL, 1, 0, @DateT, @Now, @Now, 1, 0, NULL, NULL, NULL, NULL)", paramPardar, transaction);
                                }
                            }
                            else
                            {
                                if (existingPardar.HasValue && existingPardar.Value > 0)
                                {
                                    await connection.LoggedExecuteAsync(_logger, "DELETE FROM [ParDar] WHERE [Auto] = @Auto", new { Auto = existingPardar.Value }, transaction);
                                }
                            }
                        }
                    }
                }
            }

            // Driver freight payment ParDar sync
            if ((settlementStrategy == "DetailedOperationalFreight" || settlementStrategy == "DetailedTransferFreight") && manifest.FreightAmount > 0)
            {
                // Default label names the vehicle by plate. UnifiedLegacy mode prefixes the first
                // reception's person code and truncated name, for example code 12 gives
                // "12<name>(<plate>)".
                var recName = $"ماشین ({nomachin})".ToLegacyString();
                if (manifest.Mode == ReceptionMode.UnifiedLegacy)
                {
                    var recipient = manifest.Receptions.FirstOrDefault();
                    var senderCode = recipient?.Source?.LegacyPersonId ?? 0;
                    var senderName = recipient?.Source?.Title ?? recipient?.TemporaryShipperName ?? "نامشخص";
                    recName = $"{senderCode}{senderName.Truncate(30)}({nomachin})".ToLegacyString();
                }

                int driverCodeSaheb = 0;
                var driverNameBarn = "نامشخص";

                // The driver's own legacy person code and full name are loaded through EF with
                // Person included. Without a driver, or when none is found, the code stays 0 and
                // the name stays the fallback text.
                if (manifest.DriverId > 0)
                {
                    var driver = await _dbContext.Drivers
                        .Include(d => d.Person)
                        .FirstOrDefaultAsync(d => d.Id == manifest.DriverId, ct);

                    if (driver is not null)
                    {
                        driverCodeSaheb = driver.Person.LegacyId;
                        driverNameBarn = driver.Person.FullName;
                    }
                }

                foreach (var payment in manifest.Payments)
                {
                    // Under DetailedTransferFreight the freight is already booked through the
                    // per-Barnameh rows written above, so an outgoing payment only has any earlier
                    // ParDar row deleted and its link cleared, and no new row is written.
                    if (settlementStrategy == "DetailedTransferFreight" && payment.Direction == TransactionDirection.Payment)
                    {
                        if (payment.LegacyPardarId > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, "DELETE FROM [ParDar] WHERE [Auto]=@LegacyId", new { LegacyId = payment.LegacyPardarId }, transaction);
                            payment.LegacyPardarId = null;
                        }
                        continue;
                    }

                    // An internal transfer becomes two ParDar rows under the transfer person: a
                    // debit on the source account (TypePar2 11) and a credit on the destination
                    // account (TypePar2 12), both with IdPage -2. Their ids are kept in
                    // LegacyPardarId and LegacyPardarId2.
                    if (payment.Direction == TransactionDirection.InternalTransfer)
                    {
                        // Uses the linked bank account's legacy id when both the foreign key and
                        // the navigation are present; otherwise it falls back to the cash account.
                        var sourceId = payment.SystemBankAccountId.HasValue ? payment.SystemBankAccount?.LegacyId ?? cashAccountId : cashAccountId;
                        var destinationId = payment.DestinationBankAccountId.HasValue ? payment.DestinationBankAccount?.LegacyId ?? cashAccountId : cashAccountId;
                        var nameBankSource = "";
                        var nameShSource = "";
                        var nameBankDest = "";
                        var nameShDest = "";

                        // Bank name and short name are looked up only for non-cash accounts; cash
                        // rows keep empty bank fields.
                        if (sourceId > 0 && sourceId != cashAccountId)
                        {
                            var hesab = await connection.LoggedQueryFirstOrDefaultAsync(_logger, "SELECT NameBank, NameSh FROM [Hesab] WHERE HesabNo = @Id", new { Id = sourceId }, transaction);
                            if (hesab is not null)
                            {
                                // The query result is dynamic, and the type pattern turns a NULL
                                // or non-string column into an empty string.
                                nameBankSource = hesab.NameBank is string n ? n : "";
                                nameShSource = hesab.NameSh is string s ? s : "";
                            }
                        }

                        if (destinationId > 0 && destinationId != cashAccountId)
                        {
                            var hesab = await connection.LoggedQueryFirstOrDefaultAsync(_logger, "SELECT NameBank, NameSh FROM [Hesab] WHERE HesabNo = @Id", new { Id = destinationId }, transaction);
                            if (hesab is not null)
                            {
                                nameBankDest = hesab.NameBank is string n ? n : "";
                                nameShDest = hesab.NameSh is string s ? s : "";
                            }
                        }

                        var datecStr = payment.TransactionDate.ToPersianDateString();
                        var commentStr = string.IsNullOrWhiteSpace(payment.Description)
                            ? "انتقال داخلی"
                            : payment.Description.Truncate(50).ToLegacyString();

                        // Names are cut to 25 and 15 characters before conversion to fit the
                        // NameBank and TypeBank columns.
                        var nameBankSourceLegacy = nameBankSource.Truncate(25).ToLegacyString();
                        var nameShSourceLegacy = nameShSource.Truncate(15).ToLegacyString();
                        var nameBankDestLegacy = nameBankDest.Truncate(25).ToLegacyString();
                        var nameShDestLegacy = nameShDest.Truncate(15).ToLegacyString();

                        var paramsBase = new
                        {
                            NoPerson = transferPersonId,
                            Datec = datecStr,
                            TypeParStr = "واريز و برداشت".ToLegacyString(), // "Deposit/Withdraw"
                            Amount = payment.Amount,
                            HesabNo = sourceId,
                            NamePerson = "برداشت انتقال حساب ها".ToLegacyString(),
                            PassStr = "نشده".ToLegacyString(),
                            Comment = commentStr,
                            DateT = datecStr,
                            Now = TrueAppTime.TehranTime,
                            NameBank = nameBankSourceLegacy,
                            TypeBank = nameShSourceLegacy,
                            CheckNo = payment.TrackingCode.Truncate(15).ToLegacyString() ?? "",
                            LegacyId = payment.LegacyPardarId
                        };

                        if (payment.LegacyPardarId > 0)
                        {
                            // Note the table name Pardar here; the update rewrites the date,
                            // amount, account, comment, bank fields and TypePar2, and resets Bes
                            // to 0 so the row stays a pure debit.
                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [Pardar] SET
                                    [Datec] = @Datec, [Bed] = CAST(@Amount AS MONEY), [Bes] = 0, [HesabNo] = @HesabNo, [Comment] = @Comment, [TypeBank] = @TypeBank, [NameBank] = @NameBank, [UDate] = @Now, [TypePar2] = 11
                                WHERE [Auto] = @LegacyId", paramsBase, transaction);
                        }
                        else
                        {
                            // The column list names Bes before Bed, so the VALUES 0 and the amount
                            // put the amount in Bed, making the source row a debit.
                            var resultPardar = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                                INSERT INTO [Pardar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bes], [Bed], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [pass2], [TypePar2], [TypeBank], [NameBank], [CheckNo], [Datecheck])
                                VALUES (-2, @NoPerson, @Datec, @NamePerson, @TypeParStr, 0, CAST(@Amount AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, 1, 11, @TypeBank, @NameBank, @CheckNo, '');
                                SELECT CAST(SCOPE_IDENTITY() AS INT);
                            ", paramsBase, transaction);
                            // Saving the identity on the payment makes the next sync update this
                            // row instead of inserting another one.
                            payment.LegacyPardarId = resultPardar;
                        }

                        var paramsBase2 = new
                        {
                            NoPerson = transferPersonId,
                            Datec = datecStr,
                            TypeParStr = "واريز و برداشت".ToLegacyString(),
                            Amount = payment.Amount,
                            HesabNo = destinationId,
                            NamePerson = "پرداخت انتقال حساب ها".ToLegacyString(),
                            PassStr = "نشده".ToLegacyString(),
                            Comment = commentStr,
                            DateT = datecStr,
                            Now = TrueAppTime.TehranTime,
                            NameBank = nameBankDestLegacy,
                            TypeBank = nameShDestLegacy,
                            CheckNo = payment.TrackingCode.Truncate(15).ToLegacyString() ?? "",
                            LegacyId = payment.LegacyPardarId2
                        };

                        // Mirror of the source row: the destination row holds the amount in Bes
                        // and has its own stored id.
                        if (payment.LegacyPardarId2 > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [Pardar] SET
                                    [Datec] = @Datec, [Bes] = CAST(@Amount AS MONEY), [Bed] = 0, [HesabNo] = @HesabNo, [Comment] = @Comment, [TypeBank] = @TypeBank, [NameBank] = @NameBank, [UDate] = @Now, [TypePar2] = 12
                                WHERE [Auto] = @LegacyId", paramsBase2, transaction);
                        }
                        else
                        {
                            // Here the VALUES order puts the amount in Bes and 0 in Bed, the
                            // reverse of the source insert.
                            var resultPardar = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                                INSERT INTO [Pardar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bes], [Bed], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [pass2], [TypePar2], [TypeBank], [NameBank], [CheckNo], [Datecheck])
                                VALUES (-2, @NoPerson, @Datec, @NamePerson, @TypeParStr, CAST(@Amount AS MONEY), 0, 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, 1, 12, @TypeBank, @NameBank, @CheckNo, '');
                                SELECT CAST(SCOPE_IDENTITY() AS INT);
                            ", paramsBase2, transaction);
                            payment.LegacyPardarId2 = resultPardar;
                        }

                        // Transfers are fully handled at this point and must skip the general
                        // payment mapping below.
                        continue;
                    }

                    // The counterparty defaults to the cash account with empty name and comment; a
                    // tracking code that matches no case below still produces a row with these
                    // defaults.
                    int paymentCodeSaheb = cashAccountId;
                    string paymentNameBarn = "";
                    string paymentDesc2 = "";

                    if (payment.TrackingCode == "Manifest_DriverPay_Cash" || payment.TrackingCode == "Manifest_DriverPay_Transfer" || payment.TrackingCode == "Manifest_DriverPay")
                    {
                        // A driver payment by transfer with no system bank account is booked
                        // against the driver's own person record; its debit and credit are swapped
                        // further down.
                        if (payment.Method == PaymentMethod.Transfer && payment.SystemBankAccountId == null)
                        {
                            paymentCodeSaheb = driverCodeSaheb;
                            paymentNameBarn = driverNameBarn.Truncate(30).ToLegacyString();
                            paymentDesc2 = $"كرايه {recName}".ToLegacyString();
                        }
                        else
                        {
                            paymentCodeSaheb = driverId;
                            paymentNameBarn = driverTitle.ToLegacyString();
                            // Picks the label from the tracking code: the transfer code, the cash
                            // code, or the plain code that overrides both.
                            var typePay = payment.TrackingCode == "Manifest_DriverPay_Transfer" ? "كرايه حواله" : "كرايه نقدی";
                            if (payment.TrackingCode == "Manifest_DriverPay") typePay = "كرايه";
                            paymentDesc2 = $"{typePay} {recName}".ToLegacyString();
                        }
                    }
                    else if (payment.TrackingCode == "Manifest_LaborPay")
                    {
                        paymentCodeSaheb = driverId;
                        paymentNameBarn = driverTitle.ToLegacyString();
                        paymentDesc2 = $"کارگري {recName}".ToLegacyString();
                    }
                    else if (payment.TrackingCode == "Manifest_LaborRec")
                    {
                        paymentCodeSaheb = workerId;
                        paymentNameBarn = workerTitle.ToLegacyString();
                        paymentDesc2 = recName.ToLegacyString();
                    }
                    else if (payment.TrackingCode == "Manifest_UnloadPay")
                    {
                        paymentCodeSaheb = driverId;
                        paymentNameBarn = driverTitle.ToLegacyString();
                        paymentDesc2 = $"تخليه {recName}".ToLegacyString();
                    }
                    else if (payment.TrackingCode == "Manifest_UnloadRec")
                    {
                        paymentCodeSaheb = unloadingId;
                        paymentNameBarn = unloadingTitle.ToLegacyString();
                        paymentDesc2 = recName.ToLegacyString();
                    }
                    else if (payment.TrackingCode != null && payment.TrackingCode.StartsWith("Manifest_TipPay_"))
                    {
                        paymentCodeSaheb = driverId;
                        paymentNameBarn = driverTitle.ToLegacyString();
                        // The suffix after the prefix is a reception index; "Manifest_TipPay_2"
                        // selects the third reception. An out-of-range index yields null and keeps
                        // the vehicle label, and a suffix that is not an integer makes int.Parse
                        // throw.
                        var index = int.Parse(payment.TrackingCode.Replace("Manifest_TipPay_", ""));
                        var recipient = manifest.Receptions.ElementAtOrDefault(index);
                        var senderName = recName;
                        if (recipient != null)
                        {
                            var senderCode = recipient.Source?.LegacyPersonId ?? 0;
                            var senderNameTitle = recipient.Source?.Title ?? recipient.TemporaryShipperName ?? "نامشخص";
                            senderName = $"{senderCode}{senderNameTitle.Truncate(30)}({nomachin})".ToLegacyString();
                        }
                        paymentDesc2 = $"بارچين {senderName}".ToLegacyString();
                    }
                    else if (payment.TrackingCode != null && payment.TrackingCode.StartsWith("Manifest_TipRec_"))
                    {
                        // Same index rule, but the shipper is the counterparty; an out-of-range
                        // index gives code 0 and the fallback name.
                        var index = int.Parse(payment.TrackingCode.Replace("Manifest_TipRec_", ""));
                        var recipient = manifest.Receptions.ElementAtOrDefault(index);
                        paymentCodeSaheb = recipient?.Source?.LegacyPersonId ?? 0;
                        paymentNameBarn = (recipient?.Source?.Title ?? recipient?.TemporaryShipperName ?? "نامشخص").Truncate(30).ToLegacyString();
                        paymentDesc2 = $"دشت بار ({nomachin})".ToLegacyString();
                    }

                    // A linked system bank account supplies its legacy id, falling back to cash
                    // when the navigation is missing. Without one, transfers get account 0 and
                    // every other method gets the cash account.
                    var paymentHesabNo = payment.SystemBankAccountId.HasValue ? payment.SystemBankAccount?.LegacyId ?? cashAccountId : (payment.Method == PaymentMethod.Transfer ? 0 : cashAccountId);
                    var plNameBank = "";
                    var plNameSh = "";

                    // Bank names are looked up for transfer and POS payments even when the account
                    // resolved to 0 or cash; when no row comes back the bank fields stay empty.
                    if (payment.Method == PaymentMethod.Transfer || payment.Method == PaymentMethod.Pos)
                    {
                        var bankInfo = await connection.LoggedQueryFirstOrDefaultAsync(_logger, "SELECT NameBank, NameSh FROM [Hesab] WHERE HesabNo = @Id", new { Id = paymentHesabNo }, transaction);
                        if (bankInfo is not null)
                        {
                            plNameBank = bankInfo.NameBank is string b ? b : "";
                            plNameSh = bankInfo.NameSh is string s ? s : "";
                        }
                    }

                    // The entry label depends on both direction and method: cash wording by
                    // default and transfer wording for transfers, each split into paying and
                    // receiving.
                    var row = payment.Direction == TransactionDirection.Payment ? "پرداخت نقد" : "دريافت نقد";
                    if (payment.Method == PaymentMethod.Transfer)
                    {
                        row = payment.Direction == TransactionDirection.Payment ? "پرداخت حواله" : "دريافت حواله";
                    }
                    row = row.ToLegacyString();

                    // Payments go to Bed and receipts to Bes; any other direction leaves both at
                    // zero.
                    var bed = payment.Direction == TransactionDirection.Payment ? payment.Amount : decimal.Zero;
                    var bes = payment.Direction == TransactionDirection.Receipt ? payment.Amount : decimal.Zero;

                    if (payment.TrackingCode == "Manifest_DriverPay_Cash" || payment.TrackingCode == "Manifest_DriverPay_Transfer" || payment.TrackingCode == "Manifest_DriverPay")
                    {
                        // Example: a 500 driver payment by transfer with no system account ends as
                        // Bed 0 and Bes 500, credited to the driver's own person code chosen
                        // above.
                        if (payment.Method == PaymentMethod.Transfer && payment.SystemBankAccountId is null)
                        {
                            bed = 0;
                            bes = payment.Amount;
                        }
                    }

                    var passStr = "نشده".ToLegacyString();
                    // Datec carries the payment's own transaction date, while DateT keeps the
                    // manifest creation date computed at the top.
                    var datec = payment.TransactionDate.ToPersianDateString();

                    // These rows are inserted with IdPage 0, so payment rows are linked to the
                    // payment entity through the stored id and not to a Barnameh row.
                    var paramsPardar = new
                    {
                        NoPerson = paymentCodeSaheb,
                        Datec = datec,
                        NamePerson = paymentNameBarn,
                        TypePar = row,
                        Bed = bed,
                        Bes = bes,
                        HesabNo = paymentHesabNo,
                        NameBank = plNameBank.Truncate(25).ToLegacyString(),
                        TypeBank = plNameSh.Truncate(15).ToLegacyString(),
                        PassStr = passStr,
                        Comment = paymentDesc2,
                        DateT = dateT,
                        Now = TrueAppTime.TehranTime,
                        LegacyId = payment.LegacyPardarId
                    };

                    if (payment.LegacyPardarId > 0)
                    {
                        // The update rewrites the counterparty and name as well, refreshing
                        // NamePerson from the Person table when the code exists there.
                        await connection.LoggedExecuteAsync(_logger, @"
                            UPDATE [ParDar] SET
                                [NoPerson]=@NoPerson, [Datec]=@Datec, 
                                [NamePerson]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), 
                                [TypePar]=@TypePar, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY),
                                [HesabNo]=@HesabNo, [TypeBank]=@TypeBank, [NameBank]=@NameBank, [Pass]=@PassStr, [Comment]=@Comment, [DateT]=@DateT, [UDate]=@Now
                            WHERE [Auto]=@LegacyId", paramsPardar, transaction);
                    }
                    else
                    {
                        var resultPardar = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                            INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
                            VALUES (0, @NoPerson, @Datec, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, '', @TypeBank, @NameBank, '', 1, 0);
                            SELECT CAST(SCOPE_IDENTITY() AS INT);", paramsPardar, transaction);
                        // As with transfers, the stored identity turns later syncs of this payment
                        // into updates of the same row.
                        payment.LegacyPardarId = resultPardar;
                    }
                }
            }
        }, "CargoManifest", manifest.Id, ct);
    }
}
