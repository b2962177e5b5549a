/*
 * Writes warehouse documents into the legacy SQL tables. Each upsert runs inside
 * ExecuteInLegacyAsync, which hands it a connection and transaction and is tagged with the entity
 * name and id. For each row, the method updates when the stored legacy id is positive and inserts
 * otherwise. The new identity is assigned back onto the local entity, so later calls on the same
 * entity take the update path. The two ParDar SQL strings are shared by the warehouse-issue and
 * freight-payment upserts.
 */
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Utils;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// The three upserts that had no body written against the legacy tables: warehouse inbound items
/// go to Barnameh (one row per item, LegacyBarnamehId), a warehouse issue to one ParDar row on the
/// source's account (LegacyPardarId) with one Mizan row per item (LegacyMizanId), and a freight
/// payment request to one ParDar payment row per item (LegacyPardarId). Columns follow the
/// reception and sales-invoice upserts.
/// </summary>
public partial class LegacyTradingGateway : ILegacyTradingGateway
{
    private const string ParDarInsertSql = @"
        INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
        VALUES (0, @NoPerson, @Datec, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @Datec, @Now, @Now, '', '', '', @Datec, 1, 0);
        SELECT CAST(SCOPE_IDENTITY() AS INT);";

    /// <summary>
    /// The update rewrites only the person, date, amounts, account, comment and UDate, keyed by
    /// Auto. TypePar and the pass fields keep their inserted values.
    /// </summary>
    private const string ParDarUpdateSql = @"
        UPDATE [ParDar] SET
            [NoPerson]=@NoPerson,
            [NamePerson]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)),
            [Datec]=@Datec, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY), [HesabNo]=@HesabNo, [UDate]=@Now, [Comment]=@Comment
        WHERE [Auto]=@LegacyId";

    public async Task UpsertWarehouseInboundToLegacyAsync(WarehouseInbound inbound, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // One Persian date string serves both DateR and DateT for every item row.
            var dateR = inbound.CreatedAt.ToPersianDateString();
            // A missing source or an unlinked source both give person code 0. The SQL then falls
            // back to the given name, because no Person row matches.
            var codeSaheb = inbound.Source?.LegacyPersonId ?? 0;
            var nameSaheb = (inbound.Source?.Title ?? "نامشخص").Truncate(30).ToLegacyString();
            // The plate is formatted to at most 10 characters before conversion.
            var noMachin = LegacyDataFormatter.ToLegacyPlateFormat(inbound.VehiclePlate, 10).ToLegacyString();
            var comment = $"رسید انبار {inbound.InboundCode}".Truncate(150).ToLegacyString();

            // Soft-deleted items are skipped. Any Barnameh row they already have is neither
            // updated nor removed here.
            foreach (var item in inbound.Items.Where(i => !i.IsDeleted))
            {
                // SafiCost is the line value. For example, Quantity 10 at PurchasePrice 25000
                // gives 250000. CodeKala falls back to 1 when the warehouse item has no legacy id,
                // and LegacyId is 0 for an item never synced.
                var p = new
                {
                    TypeBar = "خريداري".ToLegacyString(),
                    NoMachin = noMachin,
                    DateR = dateR,
                    CodeSaheb = codeSaheb,
                    NameSaheb = nameSaheb,
                    Tedad = item.Quantity,
                    WeighC = 0m,
                    WeighM = 0m,
                    SafiCost = item.Quantity * item.PurchasePrice,
                    Keraye = 0m,
                    Comment = comment,
                    TypeKAla = (item.WarehouseItem?.Title ?? "").Truncate(30).ToLegacyString(),
                    CodeKala = item.WarehouseItem?.LegacyId ?? 1,
                    Fi = item.PurchasePrice,
                    TypeBar2 = 2,
                    CDate = TrueAppTime.TehranTime,
                    DateT = dateR,
                    LegacyId = item.LegacyBarnamehId ?? 0
                };

                // A null LegacyBarnamehId compares as false, so both null and 0 lead to an INSERT.
                // The update is keyed by IdKamiun.
                if (item.LegacyBarnamehId > 0)
                {
                    await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [Barnameh] SET [TypeBar]=@TypeBar, [NoMachin]=@NoMachin, [CodeSaheb]=@CodeSaheb,
                        [NameSaheb]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)),
                        [Tedad]=@Tedad, [WeighC]=@WeighC, [WeighM]=@WeighM, [SafiCost]=CAST(@SafiCost AS MONEY), [Keraye]=CAST(@Keraye AS MONEY), [Comment]=@Comment,
                        [TypeKAla]=CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKAla) AS VARCHAR(30)),
                        [Fi]=CAST(@Fi AS MONEY), [TypeBar2]=@TypeBar2, [UDate]=@CDate
                        WHERE [IdKamiun] = @LegacyId", p, transaction, 10);
                }
                else
                {
                    // The returned identity is stored on the item. A later call that sees this id
                    // updates the same Barnameh row instead of inserting a duplicate.
                    item.LegacyBarnamehId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Barnameh] ([IdPage],[TypeBar],[NoBarname],[NoMachin],[DateR], [CodeSaheb],[NameSaheb],[Tedad],[WeighC],[WeighM], [Keraye], [AnotherCost],[SumForosh],[Darsad],[KomisiunCost], [SafiCost], [Comment],[TagKeraye], [tagKar],[Takhliye], [TypeKAla], [Fi],[IdBaste],[Idspring], [WZ],[Driver], [idkala],[TypeBar2],[CDate],[CId], [UDate], [UId],[DateT])
                        VALUES (0, @TypeBar, 0, @NoMachin, @DateR, @CodeSaheb, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @CodeSaheb), @NameSaheb) AS VARCHAR(30)), @Tedad, @WeighC, @WeighM, CAST(@Keraye AS MONEY), 0.00, 0.00, 0, 0.00, CAST(@SafiCost AS MONEY), @Comment, 0, 1.0000, 0.00, CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKAla) AS VARCHAR(30)), CAST(@Fi AS MONEY), 0, 0, 0, NULL, 0, @TypeBar2, @CDate, 1, @CDate, 1, @DateT);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);", p, transaction, 10);
                }
            }
        }, "WarehouseInbound", inbound.Id, ct);
    }

    public async Task UpsertWarehouseIssueToLegacyAsync(WarehouseIssue issue, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // The ParDar date and every Mizan DateR come from PreInvoiceDate, not the creation
            // time.
            var datec = issue.PreInvoiceDate.ToPersianDateString();
            var noPerson = issue.Source?.LegacyPersonId ?? 0;
            var namePerson = (issue.Source?.Title ?? "نامشخص").Truncate(30).ToLegacyString();
            // The comment combines issue code and receiver and is cut to 50 characters, which is
            // shorter than the inbound comment.
            var comment = $"حواله انبار {issue.IssueCode} - {issue.ReceiverName}".Truncate(50).ToLegacyString();
            // Materialised once, because the list feeds both the Bed sum and the Mizan loop.
            var items = issue.Items.Where(i => !i.IsDeleted).ToList();
            // Dashes are stripped and the rest is parsed as NoPage. For example, "12-345" becomes
            // 12345. Any non-digit or out-of-range code leaves issueNumber at 0.
            int.TryParse(issue.IssueCode.Replace("-", ""), out int issueNumber);

            // One debit row for the whole issue. For example, lines of 300000 and 200000 give Bed
            // 500000, with Bes 0 and HesabNo 0.
            var row = new
            {
                NoPerson = noPerson,
                Datec = datec,
                NamePerson = namePerson,
                TypePar = "متفرقه".ToLegacyString(),
                Bed = items.Sum(i => i.LineTotal),
                Bes = 0m,
                HesabNo = 0,
                PassStr = "نشده".ToLegacyString(),
                Comment = comment,
                Now = TrueAppTime.TehranTime,
                LegacyId = issue.LegacyPardarId ?? 0
            };

            // The same positive-id rule as the inbound rows: a null or 0 LegacyPardarId inserts.
            if (issue.LegacyPardarId > 0)
                await connection.LoggedExecuteAsync(_logger, ParDarUpdateSql, row, transaction);
            else
                issue.LegacyPardarId = await connection.LoggedQuerySingleAsync<int>(_logger, ParDarInsertSql, row, transaction);

            // Each item gets its own Mizan row. IdKamiun links it to the Barnameh row of the
            // inbound item it was taken from, or 0 if that inbound item was never synced.
            foreach (var item in items)
            {
                var mizan = new
                {
                    IdKamiun = item.WarehouseInboundItem?.LegacyBarnamehId ?? 0,
                    DateR = datec,
                    NoBazar = noPerson,
                    NameKharidar = namePerson,
                    TypeKala = (item.WarehouseItem?.Title ?? "").Truncate(30).ToLegacyString(),
                    CodeKala = item.WarehouseItem?.LegacyId ?? 1,
                    Amount = item.Amount,
                    Fi = item.Price,
                    Cost = item.LineTotal,
                    Comment = comment,
                    NoPage = issueNumber,
                    Now = TrueAppTime.TehranTime,
                    LegacyId = item.LegacyMizanId ?? 0
                };

                // The update leaves IdKamiun, DateR and CodeKala as first inserted. Only buyer,
                // product name, amounts, comment, NoPage and UDate are refreshed.
                if (item.LegacyMizanId > 0)
                {
                    await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [Mizan] SET
                            [NoBazar]=@NoBazar,
                            [NameKharidar]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoBazar), @NameKharidar) AS VARCHAR(30)),
                            [TypeKala]=CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)),
                            [Amount]=@Amount, [Fi]=CAST(@Fi AS MONEY), [Cost]=CAST(@Cost AS MONEY), [Comment]=@Comment, [NoPage]=@NoPage, [UDate]=@Now
                        WHERE [Auto]=@LegacyId", mizan, transaction);
                }
                else
                {
                    // Inserts the row and stores the new Auto identity on the item, so later syncs
                    // update it.
                    item.LegacyMizanId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Mizan] ([IdKamiun], [DateR], [NoBazar], [NameKharidar], [TypeKala], [CodeKala], [Amount], [WeighZ], [WeighK], [Fi], [Cost], [Takhfif], [NaghdPar], [TagPar], [KarGar], [T2], [Comment], [NoPage], [TypeForosh], [Nomachin], [CId], [CDate], [UDate], [DateT])
                        VALUES (@IdKamiun, @DateR, @NoBazar, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoBazar), @NameKharidar) AS VARCHAR(30)), CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)), @CodeKala, @Amount, 0, 0, CAST(@Fi AS MONEY), CAST(@Cost AS MONEY), 0, 0, -1, 0, 0, @Comment, @NoPage, '', @DateR, 1, @Now, @Now, @DateR);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);", mizan, transaction);
                }
            }
        }, "WarehouseIssue", issue.Id, ct);
    }

    public async Task UpsertFreightPaymentRequestToLegacyAsync(FreightPaymentRequest request, int cashAccountId, CancellationToken ct)
    {
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // The last modification time is used when there is one, otherwise the creation time.
            var datec = (request.LastModifiedAt ?? request.CreatedAt).ToPersianDateString();
            // Only the comment carries the driver's name. The ParDar rows themselves go to each
            // item's shipper source.
            var driverName = request.Driver?.Person?.FullName ?? "راننده";
            var comment = $"کرایه {request.DocumentCode} - {driverName}".Truncate(50).ToLegacyString();

            foreach (var item in request.Items.Where(i => !i.IsDeleted))
            {
                // The approved amount is used when positive. For example, Approved 0 with
                // Requested 800000 posts 800000.
                var amount = item.ApprovedAmount > 0 ? item.ApprovedAmount : item.RequestedAmount;
                // Each item is a separate payment row on its own shipper source's account, and
                // HesabNo is the cash account id passed in by the caller.
                var row = new
                {
                    NoPerson = item.ShipperSource?.LegacyPersonId ?? 0,
                    Datec = datec,
                    NamePerson = (item.ShipperSource?.Title ?? "نامشخص").Truncate(30).ToLegacyString(),
                    TypePar = "پرداخت نقد".ToLegacyString(),
                    Bed = amount,
                    Bes = 0m,
                    HesabNo = cashAccountId,
                    PassStr = "نشده".ToLegacyString(),
                    Comment = comment,
                    Now = TrueAppTime.TehranTime,
                    LegacyId = item.LegacyPardarId ?? 0
                };

                // The same rule applies: a positive stored id updates that ParDar row, otherwise a
                // new row is inserted and its id stored on the item.
                if (item.LegacyPardarId > 0)
                    await connection.LoggedExecuteAsync(_logger, ParDarUpdateSql, row, transaction);
                else
                    item.LegacyPardarId = await connection.LoggedQuerySingleAsync<int>(_logger, ParDarInsertSql, row, transaction);
            }
        }, "FreightPaymentRequest", request.Id, ct);
    }
}
