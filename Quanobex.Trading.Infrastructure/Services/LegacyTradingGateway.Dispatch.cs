/*
 * Writes one cargo dispatch into the legacy accounting tables: a single Bar row for the dispatch,
 * then a Kharid row and a Mizan row for each dispatch item. All statements run inside
 * ExecuteInLegacyAsync, using the connection and transaction it supplies. Each row is inserted
 * when its stored legacy id is missing or not positive, and updated otherwise. New identities are
 * written back onto the entities, so a later call updates those rows instead of inserting
 * duplicates. The order matters: item weights are summed before the Bar write, the Bar id must
 * exist before Kharid uses it, and each Kharid id must exist before its Mizan row references it.
 */
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Utils;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LegacyTradingGateway : ILegacyTradingGateway
{
    /// <summary>
    /// productLegacyIds maps a ProductId to a legacy product code; it may be null, and missing
    /// products fall back to code 1.
    /// </summary>
    public async Task UpsertDispatchToLegacyAsync(CargoDispatch dispatch, Dictionary<int, int> productLegacyIds, CancellationToken ct)
    {
        // The lambda's statements all share one transaction; the entity name and dispatch.Id are
        // handed to the wrapper with the cancellation token.
        await ExecuteInLegacyAsync(async (connection, transaction) =>
    {

        // Handle Waybill (Bar)
        var dateR = (dispatch.FinalizedAt ?? TrueAppTime.TehranTime).ToPersianDateString("/");

        // This formatted plate is reused for the Bar NoMachin, the buyer label and the Mizan
        // Nomachin column.
        var persianPlate = (dispatch.Vehicle?.PlateNumber).ToLegacyPlateFormat(10)!.ToLegacyString("UpsertDispatchToLegacyAsync");
        // The placeholder is used when the customer or its person is missing; this untruncated
        // name also goes into each item's buyer label.
        var realCustomerName = dispatch.Customer?.Person?.FullName ?? "نامشخص";
        var nameSaheb = realCustomerName.Truncate(30).ToLegacyString("UpsertDispatchToLegacyAsync");
        // 0 means no legacy person; the Bar turns 0 into NULL, but the Mizan rows receive the raw
        // 0.
        var codeSaheb = dispatch.Customer?.Person?.LegacyId ?? 0;

        // Calculate net weights
        decimal sumQty = 0, sumNetWgt = 0, sumGrossWgt = 0, sumCost = 0;
        // Anonymous per-item values are kept here so the Bar totals can be written before any item
        // row, and are read back through dynamic.
        var itemParams = new List<object>();
        foreach (var item in dispatch.Items)
        {
            decimal qty = item.RequestedQuantity;
            decimal pkg = item.CargoItem.PackagingWeight ?? 0;
            // Gross and net both start as RequestedWeight; only a positive packaging weight makes
            // them differ.
            decimal grossWgt = item.RequestedWeight;
            decimal netWgt = item.RequestedWeight;

            // Example: qty 10, packaging 0.5 and weight 100 give net 95; a weight of 3 would go
            // negative, so it is clamped to 0.
            if (pkg > 0)
            {
                // In new model, grossWgt (RequestedWeight) is the internal net weight for payment
                // NetWgt (for waybill display) should be Gross - Pkg
                // If pkg is larger than the weight, we clamp to 0 to avoid inconsistent displays
                netWgt = Math.Max(0, grossWgt - (qty * pkg));
            }

            // Cost uses net weight, not gross: net 95 at price 2 gives 190.
            decimal cost = netWgt * item.Price;

            sumQty += qty;
            sumNetWgt += netWgt;
            sumGrossWgt += grossWgt;
            sumCost += cost;

            itemParams.Add(new { Item = item, Qty = qty, NetWgt = netWgt, GrossWgt = grossWgt, Cost = cost });
        }

        // Now holds the Persian date string while DateT is a DateTime, so UDate and CDate receive
        // the string. SumForosh and SafiCost are always 0, and Fi carries the dispatch freight
        // amount.
        var waybillParams = new
        {
            TypeBar = "اماني".ToLegacyString("UpsertDispatchToLegacyAsync"),
            NoMachin = persianPlate,
            DateR = dateR,
            CodeSaheb = (codeSaheb > 0) ? codeSaheb : (int?)null,
            NameSaheb = nameSaheb!,
            Tedad = sumQty,
            WeighM = sumNetWgt,
            WeighC = sumGrossWgt,
            SumForosh = 0m,
            SafiCost = 0m,
            Fi = dispatch.FreightAmount,
            TypeBar2 = 0m,
            CId = 1,
            DateT = TrueAppTime.TehranTime,
            Now = dateR,
            LegacyId = dispatch.LegacyBarId
        };

        // The update path rewrites weights, names and freight but leaves TypeBar, DateR, CId and
        // DateT as they were first inserted. NameSaheb prefers the Person NameFamily for CodeSaheb
        // and falls back to the app-side name when no row matches or CodeSaheb is NULL.
        if (dispatch.LegacyBarId > 0)
        {
            await connection.LoggedExecuteAsync(_logger, @"
                    UPDATE [Bar] SET 
                        [NoMachin]=@NoMachin, [CodeSaheb]=@CodeSaheb, 
                        [NameSaheb]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)), 
                        [Tedad]=@Tedad, 
                        [WeighM]=CAST(@WeighM AS FLOAT), [WeighC]=CAST(@WeighC AS FLOAT), [SumForosh]=CAST(@SumForosh AS MONEY), [SafiCost]=CAST(@SafiCost AS MONEY), [Fi]=CAST(@Fi AS MONEY), 
                        [UDate]=@Now
                    WHERE [IdKamiun]=@LegacyId", waybillParams, transaction, 10);
        }
        else
        {
            // SCOPE_IDENTITY returns the identity generated by this INSERT. It is stored on the
            // dispatch so the item rows below can reference it.
            dispatch.LegacyBarId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                    INSERT INTO [Bar] ([TypeBar], [NoMachin], [DateR], [CodeSaheb], [NameSaheb], [Tedad], [WeighM], [WeighC], [SumForosh], [SafiCost], [Fi], [typebar2], [CId], [CDate], [UDate], [DateT]) 
                    VALUES (@TypeBar, @NoMachin, @DateR, @CodeSaheb, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)), @Tedad, CAST(@WeighM AS FLOAT), CAST(@WeighC AS FLOAT), CAST(@SumForosh AS MONEY), CAST(@SafiCost AS MONEY), CAST(@Fi AS MONEY), @TypeBar2, 1, @Now, @Now, @DateT);
                    SELECT CAST(SCOPE_IDENTITY() AS INT);", waybillParams, transaction, 15);
        }

        // dynamic is needed because the anonymous type was stored as object; p.Qty and the other
        // members are bound at run time.
        foreach (dynamic p in itemParams)
        {
            var item = p.Item as CargoDispatchItem;

            // This check runs per item, so if it throws, the Bar row and earlier items have
            // already been written within the same transaction.
            if (item.CargoItem.LegacyBarnamehId is null or <= 0)
                throw new Exception($"کالای {item.CargoItem.ProductName} هنوز در سیستم حسابداری دارای شناسه بارنامه نیست. اگر این کالا انتقالی است، باید شعبه مبدأ ابتدا بارنامه خود را همگام‌سازی کند.");

            // Fallback order for the shipper name: source title, then the source shipper's person,
            // then the reception's temporary name, then the placeholder.
            var shipperName = item.CargoItem.CargoReception?.Source?.Title
                              ?? item.CargoItem.CargoReception?.Source?.Shipper?.Person?.FullName
                              ?? item.CargoItem.CargoReception?.TemporaryShipperName
                              ?? "نامشخص";

            var legacyProductName = item.CargoItem.ProductName.Truncate(30).ToLegacyString("UpsertDispatchToLegacyAsync");
            // The code defaults to 1 both when the dictionary is null and when the product is
            // absent from it.
            var legacyTypeCode = productLegacyIds?.GetValueOrDefault(item.CargoItem.ProductId, 1) ?? 1;
            // These labels are cut to 30 characters. The SQL rebuilds the same prefixes from
            // Person when a matching row exists.
            var shipperType = $"از حجره({shipperName})".Truncate(30).ToLegacyString("UpsertDispatchToLegacyAsync");
            var buyerType = $"{"به ماشين "}{persianPlate} ({realCustomerName})".Truncate(30).ToLegacyString("UpsertDispatchToLegacyAsync");

            // 0 finds no Person row; the '+' concatenation with NULL then yields NULL, so ISNULL
            // falls back to @NameKharidar.
            int shipperLegacyPersonId = item.CargoItem.CargoReception?.Source?.LegacyPersonId ?? 0;

            // 1. Create Kharid
            var kharidParams = new
            {
                IdKamiun = dispatch.LegacyBarId,
                TagPar = dispatch.LegacyBarId,
                DateR = dateR,
                NoBazar = -1,
                NameKharidar = shipperType,
                TypeKala = legacyProductName,
                CodeKala = legacyTypeCode,
                Amount = p.Qty,
                WeighK = p.NetWgt,
                WeighZ = p.GrossWgt,
                Fi = item.Price,
                Cost = p.Cost,
                Now = TrueAppTime.TehranTime,
                DateT = dateR,
                LegacyId = item.LegacyKharidId,
                Comment = "",
                ShipperLegacyId = shipperLegacyPersonId
            };

            // The update passes only the columns it rewrites, so IdKamiun, DateR and CodeKala keep
            // their inserted values, while TagPar follows the current Bar id.
            if (item.LegacyKharidId > 0)
            {
                await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [Kharid] SET 
                            [NameKharidar]=CAST(ISNULL(N'از حجره(' + (SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @ShipperLegacyId) + N')', @NameKharidar) AS VARCHAR(30)),
                            [TypeKala]=CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)),
                            [Amount]=@Amount, [WeighK]=CAST(@WeighK AS FLOAT), [WeighZ]=CAST(@WeighZ AS FLOAT), 
                            [Fi]=CAST(@Fi AS MONEY), [Cost]=CAST(@Cost AS MONEY), [TagPar]=@TagPar, [UDate]=@Now
                        WHERE [Auto]=@LegacyId", new
                {
                    kharidParams.Amount,
                    kharidParams.WeighK,
                    kharidParams.WeighZ,
                    kharidParams.Fi,
                    kharidParams.Cost,
                    kharidParams.TagPar,
                    kharidParams.Now,
                    LegacyId = item.LegacyKharidId.GetValueOrDefault(),
                    kharidParams.ShipperLegacyId,
                    kharidParams.NameKharidar,
                    kharidParams.TypeKala,
                    kharidParams.CodeKala
                }, transaction, 10);
            }
            else
            {
                // Takhfif and WZ are fixed at 0 and Comment is empty. The returned identity feeds
                // the Mizan TypeForosh below.
                item.LegacyKharidId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Kharid] ([IdKamiun], [DateR], [NoBazar], [NameKharidar], [TypeKala], [CodeKala], [Amount], [WeighK], [WeighZ], [Fi], [Cost], [Takhfif], [Comment], [CId], [CDate], [UDate], [DateT], [WZ], [TagPar])
                        VALUES (@IdKamiun, @DateR, @NoBazar, CAST(ISNULL(N'از حجره(' + (SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @ShipperLegacyId) + N')', @NameKharidar) AS VARCHAR(30)), CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)), @CodeKala, @Amount, CAST(@WeighK AS FLOAT), CAST(@WeighZ AS FLOAT), CAST(@Fi AS MONEY), CAST(@Cost AS MONEY), 0, @Comment, 1, @Now, @Now, @DateT, 0, @TagPar);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);", kharidParams, transaction, 10);
            }

            // 2. Create Mizan (Accounting/Outlet)
            var mizanParams = new
            {
                IdKamiun = item.CargoItem.LegacyBarnamehId.Value,
                DateR = dateR,
                NoBazar = -dispatch.LegacyBarId.GetValueOrDefault(), // Negative for outlet consistency
                NameKharidar = buyerType,
                TypeKala = legacyProductName,
                CodeKala = legacyTypeCode,
                Amount = p.Qty,
                WeighK = p.NetWgt,
                WeighZ = p.GrossWgt,
                Fi = item.Price,
                Cost = p.Cost,
                Nomachin = persianPlate.Truncate(10).ToLegacyString("UpsertDispatchToLegacyAsync"),
                TypeForosh = item.LegacyKharidId.ToString(),
                Now = TrueAppTime.TehranTime,
                DateT = dateR,
                LegacyId = item.LegacyMizanId,
                CodeSaheb = codeSaheb
            };

            // Mizan's IdKamiun is the item's reception waybill id, not the dispatch Bar. NoBazar
            // is the negated Bar id (Bar 512 gives -512), and TypeForosh is the Kharid id as text
            // (3401 gives "3401"), linking both rows back to this dispatch.
            if (item.LegacyMizanId > 0)
            {
                // Unlike the Kharid update, this also rewrites IdKamiun, NoBazar and Nomachin, so
                // a changed Bar id or plate is carried over.
                await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [Mizan] SET 
                            [NameKharidar]=CAST(ISNULL(N'به ماشين ' + @Nomachin + N' (' + (SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb) + N')', @NameKharidar) AS VARCHAR(30)),
                            [TypeKala]=CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)),
                            [IdKamiun]=@IdKamiun, [NoBazar]=@NoBazar, [Amount]=@Amount, [WeighK]=CAST(@WeighK AS FLOAT), [WeighZ]=CAST(@WeighZ AS FLOAT), 
                            [Fi]=CAST(@Fi AS MONEY), [Cost]=CAST(@Cost AS MONEY),
                            [Nomachin]=@Nomachin, [TypeForosh]=@TypeForosh, [UDate]=@Now
                        WHERE [Auto]=@LegacyId", mizanParams, transaction, 10);
            }
            else
            {
                // TagPar is fixed at -1, and Takhfif, NaghdPar and KarGar at 0. The new identity
                // is stored on the item for later updates.
                item.LegacyMizanId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Mizan] ([IdKamiun], [DateR], [NoBazar], [NameKharidar], [TypeKala], [CodeKala], [Amount], [WeighK], [WeighZ], [Fi], [Cost], [Takhfif], [NaghdPar], [TagPar], [TypeForosh], [KarGar], [Nomachin], [CId], [CDate], [UDate], [DateT])
                        VALUES (@IdKamiun, @DateR, @NoBazar, CAST(ISNULL(N'به ماشين ' + @Nomachin + N' (' + (SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb) + N')', @NameKharidar) AS VARCHAR(30)), CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)), @CodeKala, @Amount, CAST(@WeighK AS FLOAT), CAST(@WeighZ AS FLOAT), CAST(@Fi AS MONEY), CAST(@Cost AS MONEY), 0, 0, -1, @TypeForosh, 0, @Nomachin, 1, @Now, @Now, @DateT);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);", mizanParams, transaction, 10);
            }
        }
        }, "CargoDispatch", dispatch.Id, ct);
    }
}
