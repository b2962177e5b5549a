/*
 * Mirrors one sales invoice into the legacy accounting tables ParDar and Mizan, running every
 * statement on the connection and transaction that ExecuteInLegacyAsync supplies. Queued ParDar
 * rows are deleted first. Single-sale invoices with a customer then get an invoice-level cash row.
 * Next, each active item gets one Mizan row with its discount share and, on single sales, a linked
 * per-item cash ParDar row. Successful payments follow as ParDar rows, with a source and target
 * row pair for inter-account transfers. Each step updates the legacy row whose id is already
 * stored on the invoice, item or payment, or inserts one and stores the new identity back, so a
 * repeated call updates rather than duplicates.
 */
using System.Runtime.CompilerServices;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces; // 🚀 پل ارتباطی
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Utils;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LegacyTradingGateway : ILegacyTradingGateway
{
    /// <summary>
    /// Ids in deletedLegacyPardarIds are removed before any row is written. cashSalesPersonId and
    /// cashSalesTitle stand in for the buyer when there is no customer, and they act as the cashier
    /// on single sales. cashAccountId is the default cash account, storeAccountId is the fallback
    /// for bank payments without a linked legacy account, and transferPersonId is the person on
    /// transfer rows. The results are the legacy rows and the ids assigned back to the invoice, its
    /// items and its payments.
    /// </summary>
    public async Task UpsertSalesInvoiceToLegacyAsync(SalesInvoice invoice, List<int> deletedLegacyPardarIds, int cashSalesPersonId, string cashSalesTitle, int cashAccountId, int storeAccountId, int transferPersonId, CancellationToken ct)
    {
        // The interface passes only part of the legacy codes; the rest come from the same settings.
        var legacyCodes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), ct);
        // Discount and worker accounts come from the "Legacy.SystemCodes" global setting, or from
        // a new LegacySystemCodesDto when the setting is absent. The discount id is used only for
        // Invoice_Discount_Cust rows, and the worker id and title only for Invoice_Worker_Acct
        // rows.
        int discountAccountId = legacyCodes.DiscountAccount.Id;
        int workerAccountId = legacyCodes.WorkerAccount.Id;
        string workerTitle = legacyCodes.WorkerAccount.Title;
        List<int>? deletedLegacyMizanIds = null;
        // When true, POS payments from account customers take the same TypePar label as Transfer
        // payments on the cash account and get no transfer pair. When false, which is the default,
        // they take the Cash label and are moved to the linked account by a transfer pair.
        bool directPosPayment = await _settingService.GetValueAsync<bool>("SalesInvoice.DirectPosPayment", false, ct);

        // Every statement below passes this same connection and transaction; the tag
        // "SalesInvoice" and invoice.Id are handed to ExecuteInLegacyAsync along with the work.
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {
            // A cash customer is an invoice with no Customer. This flag decides the buyer
            // identity, whether discounts go into Mizan.Takhfif, and whether every non-cash
            // payment becomes an inter-account transfer.
            var isCashCustomer = invoice.Customer == null;

            // A customer whose Person is missing or has no LegacyId yields 0 here. Payment rows
            // then fall back to cashSalesPersonId, and on non-single sales NoBazar becomes -1.
            var custPullerId = isCashCustomer ? cashSalesPersonId : (invoice.Customer?.Person?.LegacyId ?? 0);
            var custPullerTitle = isCashCustomer
                ? cashSalesTitle.ToLegacyString()
                : (invoice.Customer?.Person?.FullName ?? cashSalesTitle).ToLegacyString();

            // Single sales always name the cash sales person as cashier, even when a customer is
            // attached; otherwise the buyer is the cashier. This value feeds Mizan.NoBazar and
            // NameKharidar.
            var cashierId = invoice.IsSingleSale ? cashSalesPersonId : custPullerId;
            var cashierTitle = invoice.IsSingleSale ? cashSalesTitle : custPullerTitle;

            // Legacy rows are dated by the finalization time, or by the creation time while the
            // invoice is not finalized, converted to a Persian calendar date string.
            var shamsiDate = (invoice.FinalizedAt ?? invoice.CreatedAt).ToPersianDateString();
            // Dashes are stripped from InvoiceCode. invoiceNumber goes into comments, and if the
            // result does not parse as an int, TryParse leaves invoiceNumberInt at 0, which is
            // then written to Mizan.NoPage.
            var invoiceNumber = invoice.InvoiceCode.Replace("-", "").ToLegacyString();
            int.TryParse(invoiceNumber, out int invoiceNumberInt);
            // This fixed label fills the Pass column of the invoice, item and payment rows;
            // transfer rows build the same label themselves.
            var hesabNo = "نشده".ToLegacyString();

            // پاکسازی سند قبلی اصلی در صورت تغییر وضعیت مشتری
            if (!invoice.IsSingleSale || invoice.Customer == null)
            {
                // The enclosing test is the exact negation of the one guarding the invoice-level
                // ParDar block, so whenever that row is no longer wanted its stored id is queued
                // for deletion and cleared. A null argument is replaced by a new list, while a
                // list passed by the caller is appended to in place.
                if (invoice.LegacyPardarId != null && invoice.LegacyPardarId > 0)
                {
                    deletedLegacyPardarIds ??= new List<int>();
                    deletedLegacyPardarIds.Add(invoice.LegacyPardarId.Value);
                    invoice.LegacyPardarId = null;
                }
            }

            // اگر سند قبلی غیرهمسان/نل شده باشد و رکورد باید جدید نشئت بگیرد، رکورد قدیمی را به انتظار حذف می‌زنیم
            if (deletedLegacyPardarIds != null && deletedLegacyPardarIds.Any())
            {
                // Dapper expands @Ids into an IN list. Rows match either by their own Auto id or
                // by a KhCh value equal to one of the ids.
                await connection.LoggedExecuteAsync(_logger, "DELETE FROM [ParDar] WHERE [Auto] IN @Ids OR [KhCh] IN @Ids",
                    new { Ids = deletedLegacyPardarIds }, transaction);
            }

            // بروزرسانی سند اصلی (ParDar)
            if (invoice.IsSingleSale && invoice.Customer != null)
            {
                // Only single sales with a customer get the invoice-level cash row. weighText
                // stays empty when no active items remain, which leaves just the invoice label and
                // number in the comment.
                var weighText = "";
                var activeItems = invoice.Items.Where(i => !i.IsDeleted).ToList();
                if (activeItems.Any())
                {
                    // Weights not marked net have packaging removed and are floored at zero:
                    // Weight 1000, Quantity 20 and PackagingWeight 2 give 1000 - 40 = 960. A
                    // weight marked net is summed as is.
                    var totalNetWeight = activeItems.Sum(item => {
                        if (!item.IsNetWeight)
                        {
                            return Math.Max(0, item.Weight - (item.Quantity * (item.CargoItem?.PackagingWeight ?? 0)));
                        }
                        return item.Weight;
                    });

                    // Only the first active item's price is shown, so mixed prices still print one
                    // price. A total of 960 at price 12000 gives "960 * 12,000 - " under a culture
                    // that groups digits with commas.
                    var firstPrice = activeItems.First().Price;
                    weighText = $"{totalNetWeight:0.###} * {firstPrice:#,0} - ";
                }

                // Truncate(50) is applied before ToLegacyString.
                var commentText = (weighText + "فاکتور " + invoiceNumber).Truncate(50).ToLegacyString();

                // A stored id above zero means the row exists and is updated. Otherwise a row is
                // inserted, and its SCOPE_IDENTITY value is stored on the invoice so the next call
                // takes the update path.
                var legacyId = invoice.LegacyPardarId ?? 0;
                var invoiceRow = new
                {
                    NoPerson = custPullerId,
                    Datec = shamsiDate,
                    NamePerson = custPullerTitle,
                    TypePar = "پرداخت نقد".ToLegacyString(),
                    Bed = 0m,
                    Bes = invoice.FinalAmount,
                    HesabNo = cashAccountId,
                    PassStr = hesabNo,
                    CheckNo = "",
                    TypeBank = "",
                    NameBank = "",
                    Datecheck = shamsiDate,
                    DateT = shamsiDate,
                    Now = TrueAppTime.TehranTime,
                    Comment = commentText,
                    LegacyId = legacyId
                };

                if (legacyId > 0)
                {
                    // NamePerson prefers the NameFamily of the matching Person row, falls back to
                    // the passed title, and is cast to VARCHAR(30). TypePar, HesabNo and the
                    // cheque columns are set only on insert and are left untouched here.
                    await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [ParDar] SET 
                            [NoPerson]=@NoPerson,
                            [NamePerson]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)),
                            [Datec]=@Datec, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY), 
                            [UDate]=@Now, [Comment]=@Comment
                        WHERE [Auto]=@LegacyId",
                        invoiceRow, transaction);
                }
                else
                {
                    // The insert writes the fixed values IdPage 0, Monde 0, ch 1, KhCh 0, pass2 1
                    // and TypePar2 0, with Bed 0 and Bes equal to FinalAmount.
                    invoice.LegacyPardarId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
                        VALUES (0, @NoPerson, @Datec, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, @CheckNo, @TypeBank, @NameBank, @Datecheck, 1, 0);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);",
                        invoiceRow, transaction);
                }
            }

            // محاسبه سهم تخفیف هر ردیف در سند میزان حسابداری
            var totalLineTotal = invoice.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
            // allocatedLineDiscountTotal accumulates the rounded shares of every item except the
            // last, which receives the remainder.
            var allocatedLineDiscountTotal = 0m;
            var itemLineDiscounts = new Dictionary<int, decimal>();
            
            // This uses the same deleted-item filter as totalLineTotal, so the ratios over this
            // list sum to one when the total is positive. An empty list leaves the dictionary
            // empty.
            var itemsArray = invoice.Items.Where(i => !i.IsDeleted).ToList();
            for (int i = 0; i < itemsArray.Count; i++)
            {
                // Giving the last item the remainder keeps the shares summing exactly to
                // invoice.Discount. Example: line totals 600 and 400 with Discount 101 give the
                // first item round(60.6) = 61 and the last 101 - 61 = 40. A single item receives
                // the whole discount.
                if (i == itemsArray.Count - 1)
                {
                    itemLineDiscounts[itemsArray[i].Id] = invoice.Discount - allocatedLineDiscountTotal;
                }
                else
                {
                    // With a zero total every ratio is 0, so all items but the last get 0 and the
                    // last takes the whole discount.
                    var ratio = totalLineTotal > 0 ? itemsArray[i].LineTotal / totalLineTotal : 0m;
                    // Math.Round on a decimal with no mode rounds midpoints to even, so a share of
                    // 50.5 becomes 50 and 51.5 becomes 52; the last item absorbs any difference.
                    var splitDiscount = Math.Round(invoice.Discount * ratio, 0);
                    itemLineDiscounts[itemsArray[i].Id] = splitDiscount;
                    allocatedLineDiscountTotal += splitDiscount;
                }
            }

            // بروزرسانی/ایجاد سند میزان (Mizan) و حذف سند بارنامه (ParDar)
            foreach (var item in invoice.Items.Where(i => !i.IsDeleted))
            {
                // Items lacking a cargo item or product are skipped and get no Mizan row, although
                // they still took part in the discount split above.
                var cargoLoad = item.CargoItem;
                var product = item.Product;

                if (cargoLoad == null || product == null)
                    continue;

                // A cargo item without a positive legacy bill id stops the sync with an exception
                // whose message asks the user to synchronize pending documents first. Later items
                // and all payments are then not written.
                if (!cargoLoad.LegacyBarnamehId.HasValue || cargoLoad.LegacyBarnamehId.Value <= 0)
                {
                    throw new Exception($"کالای «{product.Name}» در فاکتور فعلی، هنوز در سیستم حسابداری شناسه بارنامه ندارد. این حالت زمانی رخ می‌دهد که کالا از یک پذیرش بارِ جدید (سینک‌نشده) انتخاب شده باشد. لطفاً ابتدا کل اسناد معلق را همگام‌سازی کنید.");
                }

                // The item comment and invoice note are trimmed and joined with " - ", skipping
                // empty parts. With item comment "A" and an empty note, the Mizan comment is the
                // invoice label and code followed by " - A", cut to 50 characters.
                var itemComment = item.Comment?.Trim() ?? "";
                var invNote = invoice.Note?.Trim() ?? "";
                var combinedComment = string.Join(" - ", new[] { itemComment, invNote }.Where(s => !string.IsNullOrEmpty(s)));
                // This comment uses the raw InvoiceCode with its dashes, unlike invoiceNumber,
                // which is used elsewhere.
                var baseComment = $"فاکتور {invoice.InvoiceCode}";
                var comment = string.IsNullOrWhiteSpace(combinedComment) 
                    ? baseComment.Truncate(50).ToLegacyString() 
                    : $"{baseComment} - {combinedComment}".Truncate(50).ToLegacyString();
                
                var lineTotal = item.LineTotal;

                var nameKharidar = cashierTitle.Truncate(30).ToLegacyString();
                var typeKala = product.Name.Truncate(30).ToLegacyString();
                // typeForosh holds the id of the per-item cash ParDar row and is written to
                // Mizan.TagPar. It stays 0 on non-single sales, which clears TagPar on update.
                // cKala becomes NaghdPar and equals the line total only on single sales.
                var typeForosh = 0;
                var cKala = 0m;
                
                // The link from an item to its cash ParDar row is not kept on the item; it is read
                // back from the TagPar column of the item's existing Mizan row.
                if (invoice.IsSingleSale)
                {
                    cKala = lineTotal;
                    var currentBNumber = 0;

                    // FirstOrDefault yields 0 when the Mizan row is gone, and ISNULL maps a null
                    // TagPar to 0; either way a fresh cash row is inserted.
                    if (item.LegacyMizanId.HasValue && item.LegacyMizanId.Value > 0)
                    {
                        currentBNumber = await connection.LoggedQueryFirstOrDefaultAsync<int>(_logger, "SELECT ISNULL(TagPar, 0) FROM [Mizan] WHERE [Auto]=@Id", new { Id = item.LegacyMizanId }, transaction);
                    }

                    // The per-item cash row is booked to cashSalesPersonId and cashAccountId, with
                    // Bes equal to the line total, whether or not the invoice has a customer.
                    var cashRow = new
                    {
                        NoPerson = cashSalesPersonId,
                        Datec = shamsiDate,
                        NamePerson = cashSalesTitle.ToLegacyString(),
                        TypePar = "نقدي پاي باسكول".ToLegacyString(),
                        Bed = 0m,
                        Bes = cKala,
                        HesabNo = cashAccountId,
                        PassStr = hesabNo,
                        CheckNo = "",
                        TypeBank = "",
                        NameBank = "",
                        Datecheck = shamsiDate,
                        DateT = shamsiDate,
                        Now = TrueAppTime.TehranTime,
                        Comment = comment,
                        LegacyId = currentBNumber
                    };

                    // بروزرسانی سند نقدی پای باسکول متصل به ردیف میزان
                    if (currentBNumber > 0)
                    {
                        // Only the name, date, amounts, update time and comment are rewritten;
                        // NoPerson, TypePar and HesabNo keep their inserted values.
                        await connection.LoggedExecuteAsync(_logger, @"
                            UPDATE [ParDar] SET 
                                [NamePerson]=ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson),
                                [Datec]=@Datec, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY), 
                                [UDate]=@Now, [Comment]=@Comment
                            WHERE [Auto]=@LegacyId",
                            cashRow, transaction);
                        // Keeping the existing id lets the Mizan update below rewrite the same
                        // TagPar.
                        typeForosh = currentBNumber;
                    }
                    else
                    {
                        // The new identity becomes TagPar for the Mizan row written below.
                        typeForosh = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                            INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
                            VALUES (0, @NoPerson, @Datec, ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson), @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, @CheckNo, @TypeBank, @NameBank, @Datecheck, 1, 0);
                            SELECT CAST(SCOPE_IDENTITY() AS INT);",
                            cashRow, transaction);
                    }
                }
                else
                {
                    // When an invoice is no longer a single sale, the previously linked cash row
                    // is deleted. TagPar then gets 0 in the Mizan update, which drops the link.
                    if (item.LegacyMizanId.HasValue && item.LegacyMizanId.Value > 0)
                    {
                        var currentBNumber = await connection.LoggedQueryFirstOrDefaultAsync<int>(_logger, "SELECT ISNULL(TagPar, 0) FROM [Mizan] WHERE [Auto]=@Id", new { Id = item.LegacyMizanId }, transaction);
                        if (currentBNumber > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, "DELETE FROM [ParDar] WHERE [Auto]=@TagPar", new { TagPar = currentBNumber }, transaction);
                        }
                    }
                }

                // NoBazar falls back to -1 when no cashier id is known, and CodeKala falls back to
                // 1 when the product has no positive legacy id. Takhfif carries the item's
                // discount share only for cash customers.
                var newMizan = new
                {
                    IdKamiun = cargoLoad.LegacyBarnamehId,
                    DateR = shamsiDate,
                    NoBazar = cashierId > 0 ? cashierId : -1,
                    NameKharidar = nameKharidar,
                    TypeKala = typeKala,
                    CodeKala = product.LegacyId > 0 ? product.LegacyId : 1,
                    Amount = item.Quantity,
                    WeighZ = item.GrossWeight,
                    WeighK = item.NetWeight,
                    Fi = item.Price,
                    Cost = item.LineTotal,
                    Takhfif = isCashCustomer
                        ? itemLineDiscounts.GetValueOrDefault(item.Id, 0m)
                        : 0m,
                    NaghdPar = cKala,
                    TagPar = typeForosh,
                    Comment = comment,
                    NoPage = invoiceNumberInt,
                    KarGar = 0m,
                    Nomachin = shamsiDate,
                    Now = TrueAppTime.TehranTime,
                    LegacyId = item.LegacyMizanId,
                    DateT = ""
                };

                // The update passes only the columns it sets, so IdKamiun, DateR and the
                // insert-only constants keep their original values.
                var existingMizanId = item.LegacyMizanId ?? 0;
                if (existingMizanId > 0)
                {
                    // The name columns are looked up by code in Person and Kala, fall back to the
                    // passed text, and are cast to VARCHAR(30).
                    await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [Mizan] SET 
                            [NoBazar]=@NoBazar, 
                            [NameKharidar]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoBazar), @NameKharidar) AS VARCHAR(30)), 
                            [TypeKala]=CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)),
                            [Amount]=@Amount, [WeighZ]=CAST(@WeighZ AS FLOAT), [WeighK]=CAST(@WeighK AS FLOAT), [Fi]=CAST(@Fi AS MONEY), [Cost]=CAST(@Cost AS MONEY), 
                            [Takhfif]=CAST(@Takhfif AS MONEY), [NaghdPar]=CAST(@NaghdPar AS MONEY), [TagPar]=@TagPar, [Comment]=@Comment, [NoPage]=@NoPage, [KarGar]=CAST(@KarGar AS MONEY), [Nomachin]=@Nomachin, [UDate]=@Now
                        WHERE [Auto]=@LegacyId",
                        new
                        {
                            newMizan.NoBazar,
                            newMizan.NameKharidar,
                            newMizan.Amount,
                            newMizan.WeighZ,
                            newMizan.WeighK,
                            newMizan.Fi,
                            newMizan.Cost,
                            newMizan.Takhfif,
                            newMizan.NaghdPar,
                            newMizan.TagPar,
                            newMizan.Comment,
                            newMizan.NoPage,
                            newMizan.KarGar,
                            newMizan.Nomachin,
                            newMizan.Now,
                            LegacyId = existingMizanId,
                            newMizan.CodeKala,
                            newMizan.TypeKala
                        }, transaction);
                }
                else
                {
                    // The new Mizan identity is stored on the item, so later calls update this row
                    // and can read its TagPar link.
                    item.LegacyMizanId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Mizan] ([IdKamiun], [DateR], [NoBazar], [NameKharidar], [TypeKala], [CodeKala], [Amount], [WeighZ], [WeighK], [Fi], [Cost], [Takhfif], [NaghdPar], [TagPar], [KarGar], [T2], [Comment], [NoPage], [TypeForosh], [Nomachin], [CId], [CDate], [UDate], [DateT])
                        VALUES (@IdKamiun, @DateR, @NoBazar, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoBazar), @NameKharidar) AS VARCHAR(30)), CAST(ISNULL((SELECT TOP 1 Name FROM [Kala] WHERE CodeKala = @CodeKala), @TypeKala) AS VARCHAR(30)), @CodeKala, @Amount, CAST(@WeighZ AS FLOAT), CAST(@WeighK AS FLOAT), CAST(@Fi AS MONEY), CAST(@Cost AS MONEY), CAST(@Takhfif AS MONEY), CAST(@NaghdPar AS MONEY), @TagPar, CAST(@KarGar AS MONEY), 0, @Comment, @NoPage, '', @Nomachin, 1, @Now, @Now, @DateT);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);",
                        newMizan, transaction);
                }
            }

            // Payment rows are written only when at least one payment succeeded with a positive
            // amount; otherwise the existing payment rows are left as they are.
            if (invoice.Payments != null && invoice.Payments.Any(p => p.Status == PaymentStatus.Success && p.Amount > 0))
            {
                // 🚩 جمع آوری حساب‌های بانکی بصورت یکجا برای افزایش کارایی (بهینه سازی کوئری ها)
                var payments = invoice.Payments.Where(p => p.Method == PaymentMethod.Pos || p.Method == PaymentMethod.Transfer);
                // Bank names for all POS and Transfer payments are fetched in one query. This list
                // is not filtered by status, and a payment with no bank account or no legacy id
                // maps to cashAccountId.
                var legacyAccountIds = payments.Select(p => p.SystemBankAccountId.HasValue
                    ? (p.SystemBankAccount?.LegacyId ?? cashAccountId) : cashAccountId).Distinct().ToList();

                var accountDetailsDict = new Dictionary<int, (string BankName, string BranchName)>();
                if (legacyAccountIds.Any())
                {
                    // The results are dynamic rows. HesabNo becomes the dictionary key, and null
                    // bank or branch names become empty strings.
                    var accounts = await connection.LoggedQueryAsync(_logger, "SELECT HesabNo, NameBank, NameSh FROM [Hesab] WHERE HesabNo IN @Ids", new { Ids = legacyAccountIds }, transaction);
                    foreach (var acc in accounts)
                    {
                        accountDetailsDict[acc.HesabNo] = (acc.NameBank as string ?? "", acc.NameSh as string ?? "");
                    }
                }

                // Transfer rows use this comment; the main rows build the same text themselves.
                var legacyComment = $"فاکتور {invoiceNumber}".ToLegacyString();

                foreach (var paymentEntity in invoice.Payments.Where(p => p.Status == PaymentStatus.Success && p.Amount > 0))
                {
                    var refCode = paymentEntity.TrackingCode ?? "";
                    // Payment rows fall back to the cash sales person when the buyer has no legacy
                    // id.
                    var pullerId = custPullerId > 0 ? custPullerId : cashSalesPersonId;
                    var pullerTitle = custPullerTitle.Truncate(30).ToLegacyString();
                    var txtType = "";
                    var txtAmount = 0m;
                    var txtIncome = paymentEntity.Amount;
                    var acctNo = cashAccountId;
                    
                    var bankName = "";
                    var branchName = "";
                    var chequeNo = "";
                    var chequeBank = "";
                    var branch = "";

                    // Tracking codes with these prefixes mark worker and discount adjustments.
                    // They are written as single ParDar rows and skip the transfer logic. A code
                    // with one of these prefixes that matches none of the four exact values still
                    // gets a row: empty TypePar, Bes equal to the amount on cashAccountId, and the
                    // description as its comment.
                    if (refCode.StartsWith("Invoice_Worker_") || refCode.StartsWith("Invoice_Discount_"))
                    {
                        var rowComment = (paymentEntity.Description ?? "").Truncate(50).ToLegacyString();
                        // A worker charge against the customer moves the amount to Bed and sets
                        // Bes to 0.
                        if (refCode == "Invoice_Worker_Cust")
                        {
                            txtType = "پرداخت نقد".ToLegacyString();
                            txtAmount = paymentEntity.Amount;  // مبلغ بدهکار می شود (کارگر سند حسابش شارژ می خورد)
                            txtIncome = 0m;
                            rowComment = "کارگري".ToLegacyString();
                        }
                        else if (refCode == "Invoice_Worker_Acct")
                        {
                            // A worker account credit moves the row to the worker account, with
                            // Bes equal to the amount. The comment is the customer code in
                            // parentheses followed by the title, so code 57 gives "(57)" and the
                            // name, and an unknown code gives "()".
                            pullerId = workerAccountId;
                            pullerTitle = workerTitle.ToLegacyString();
                            txtType = "دريافت نقد".ToLegacyString();
                            txtAmount = 0m;                   // پرداخت خالی
                            txtIncome = paymentEntity.Amount;  // daryafti نقد نیز برابر همین مبلغ دریافت شده
                            var shareHolderCode = custPullerId > 0 ? custPullerId.ToString() : "";
                            rowComment = $"({shareHolderCode}){custPullerTitle}".Truncate(50).ToLegacyString();
                        }
                        else if (refCode == "Invoice_Discount_Cust")
                        {
                            // A customer discount keeps the amount in Bes but sets HesabNo to the
                            // discount account.
                            txtType = "متفرقه".ToLegacyString();
                            acctNo = discountAccountId;
                            rowComment = "تـخـفـيـف".ToLegacyString();
                        }
                        else if (refCode == "Invoice_Discount_Acct")
                        {
                            // تخفیف بعد از تسویه حساب با کارگر و هرگز نباید دو بار بدهکار/بستانکار شود!
                            // چون مشتری و کارگر با هم حساب شده اند اگر روی آنها دوباره حساب در گیرد باعث عدم تعادل و کسر غیرمجازی می شود! پس حذفش می کنیم.
                            if (paymentEntity.LegacyPardarId > 0)
                            {
                                // An account-side discount row is never written. Any row stored
                                // for it earlier is deleted, and the loop moves to the next
                                // payment.
                                await connection.LoggedExecuteAsync(_logger,
                                    "DELETE FROM [ParDar] WHERE [Auto]=@LegacyId",
                                    new { LegacyId = paymentEntity.LegacyPardarId }, transaction);
                            }
                            continue;
                        }

                        // Adjustment rows use the payment's own transaction date, not the invoice
                        // date.
                        var rowShamsiDate = paymentEntity.TransactionDate.ToPersianDateString();
                        var row = new
                        {
                            NoPerson = pullerId,
                            Datec = rowShamsiDate,
                            NamePerson = pullerTitle,
                            TypePar = txtType,
                            Bed = txtAmount,
                            Bes = txtIncome,
                            HesabNo = acctNo,
                            PassStr = hesabNo,
                            CheckNo = "",
                            TypeBank = "",
                            NameBank = "",
                            Datecheck = rowShamsiDate,
                            DateT = rowShamsiDate,
                            Now = TrueAppTime.TehranTime,
                            Comment = rowComment,
                            LegacyId = paymentEntity.LegacyPardarId
                        };

                        // The same update-or-insert rule as above applies, keyed on the payment's
                        // LegacyPardarId.
                        if (paymentEntity.LegacyPardarId > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [ParDar] SET 
                                    [NoPerson]=@NoPerson, [Datec]=@Datec, 
                                    [NamePerson]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), 
                                    [TypePar]=@TypePar, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY), 
                                    [HesabNo]=@HesabNo, [Comment]=@Comment, [UDate]=@Now
                                WHERE [Auto]=@LegacyId", row, transaction);
                        }
                        else
                        {
                            // The new identity is stored on the payment for later updates.
                            paymentEntity.LegacyPardarId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                                INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
                                VALUES (0, @NoPerson, @Datec, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, @CheckNo, @TypeBank, @NameBank, @Datecheck, 1, 0);
                                SELECT CAST(SCOPE_IDENTITY() AS INT);", row, transaction);
                        }
                        // Skipping the rest keeps adjustment rows out of the main sales row and
                        // the transfer pair handling.
                        continue;
                    }
                    
                    // پرداختی های فروش و نقش آن‌ها
                    var transferAcctNo = cashAccountId;
                    // isXfer decides whether a transfer pair is written and whose bank names are
                    // used.
                    bool isXfer = false;

                    // For cash customers, every method other than Cash, including Cheque, becomes
                    // a transfer, and the TypePar label is the same for all methods.
                    if (isCashCustomer)
                    {
                        // مشتری نقدی: نوع سند همیشه نقد پای باسکول است و هر روش غیرنقدی انتقال بین حسابی دارد
                        txtType = "نقدي پاي باسكول";
                        if (paymentEntity.Method != PaymentMethod.Cash)
                        {
                            isXfer = true;
                        }
                    }
                    else
                    {
                        // Account customers get a label by method. POS shares the Transfer label
                        // only when directPosPayment is set and otherwise takes the Cash label;
                        // unknown methods take the Transfer label.
                        txtType = paymentEntity.Method switch 
                        {
                            PaymentMethod.Cash => "دريافت نقد",
                            PaymentMethod.Pos => directPosPayment ? "دريافت حواله" : "دريافت نقد",
                            PaymentMethod.Transfer => "دريافت حواله",
                            PaymentMethod.Cheque => "دريافت چك",
                            _ => "دريافت حواله"
                        };

                        // فقط پرداخت کارتی بدون پوز مستقیم انتقال بین حسابی است (کسر از صندوق و واریز به حساب متصل)
                        if (paymentEntity.Method == PaymentMethod.Pos && !directPosPayment)
                        {
                            // For account customers, only POS without direct POS payment is a
                            // transfer; Transfer payments are booked straight to the linked
                            // account instead.
                            isXfer = true;
                        }
                    }

                    // The main row's account is the cash account except for Transfer payments from
                    // account customers. A transfer target comes from the linked bank account's
                    // legacy id, or from storeAccountId when there is none.
                    if (isCashCustomer)
                    {
                        acctNo = cashAccountId;
                        if (isXfer)
                        {
                            transferAcctNo = paymentEntity.SystemBankAccountId.HasValue
                                ? (paymentEntity.SystemBankAccount?.LegacyId ?? storeAccountId)
                                : storeAccountId;
                        }
                    }
                    else if (paymentEntity.Method == PaymentMethod.Transfer)
                    {
                        // پرداخت اینترنتی همیشه به شماره حساب متصل ثبت می گردد
                        acctNo = paymentEntity.SystemBankAccountId.HasValue 
                            ? (paymentEntity.SystemBankAccount?.LegacyId ?? storeAccountId) 
                            : storeAccountId;
                    }
                    else if (paymentEntity.Method == PaymentMethod.Pos && !directPosPayment)
                    {
                        // انتقال بین حسابی (کسر از صندوق و واریز به دستگاه پوز متصل)
                        acctNo = cashAccountId;
                        
                        // استخراج شماره حساب هدف (ایستگاه پوز متصل)
                        transferAcctNo = paymentEntity.SystemBankAccountId.HasValue 
                            ? (paymentEntity.SystemBankAccount?.LegacyId ?? storeAccountId) 
                            : storeAccountId;
                    }
                    else
                    {
                        // Cash, Cheque, direct POS and any other method from account customers all
                        // book to the cash account.
                        acctNo = cashAccountId;
                    }

                    // Cheques carry their own number, bank and branch, which the account lookup
                    // below does not override.
                    if (paymentEntity.Method == PaymentMethod.Cheque)
                    {
                        chequeNo = paymentEntity.ChequeNumber ?? "";
                        chequeBank = paymentEntity.ChequeBankName ?? "";
                        branch = paymentEntity.ChequeBranchName ?? "";
                    }
                    else if (paymentEntity.Method == PaymentMethod.Pos || paymentEntity.Method == PaymentMethod.Transfer)
                    {
                        // POS and Transfer payments store the tracking code in CheckNo. If the
                        // account is not in the dictionary, the bank and branch names stay empty.
                        chequeNo = paymentEntity.TrackingCode ?? "";

                        // Transfers look up the target account and fill the transfer row's names.
                        // Other payments look up the receiving account and fill the main row's
                        // TypeBank and NameBank.
                        var lookupId = isXfer ? transferAcctNo : acctNo;
                        if (accountDetailsDict.TryGetValue(lookupId, out var dbDetails))
                        {
                            // انتقال حساب ها: نام بانک و شعبه مقصد را بردار / فروش: نام بانک و شعبه حساب دریافت را بردار
                            if (isXfer)
                            {
                                bankName = dbDetails.BankName;
                                branchName = dbDetails.BranchName;
                            }
                            else
                            {
                                chequeBank = dbDetails.BankName;
                                branch = dbDetails.BranchName;
                            }
                        }
                    }

                    // 1. Record the main sales row in ParDar
                    if (!(invoice.IsSingleSale && isCashCustomer))
                    {
                        // For single sales to cash customers, no main payment row is written here,
                        // and any earlier one is deleted in the else branch. Every other case
                        // writes one row per payment crediting its amount.
                        var rowShamsiDate = paymentEntity.TransactionDate.ToPersianDateString();

                        // CheckNo, TypeBank and NameBank are cut to 15, 25 and 15 characters.
                        // Datecheck and DateT use the cheque due date and the settlement date when
                        // present, and the transaction date otherwise.
                        var row = new
                        {
                            NoPerson = custPullerId > 0 ? custPullerId : cashSalesPersonId,
                            Datec = rowShamsiDate,
                            NamePerson = custPullerTitle.Truncate(30).ToLegacyString(),
                            TypePar = txtType.ToLegacyString(),
                            Bed = 0m,
                            Bes = paymentEntity.Amount,
                            HesabNo = acctNo,
                            PassStr = hesabNo,
                            CheckNo = chequeNo.Truncate(15).ToLegacyString(),
                            TypeBank = chequeBank.Truncate(25).ToLegacyString(),
                            NameBank = branch.Truncate(15).ToLegacyString(),
                            Datecheck = (paymentEntity.ChequeDueDate?.ToPersianDateString() ?? rowShamsiDate),
                            DateT = (paymentEntity.SettlementDate?.ToPersianDateString() ?? rowShamsiDate),
                            Now = TrueAppTime.TehranTime,
                            Comment = $"فاکتور {invoiceNumber}".ToLegacyString(),
                            LegacyId = paymentEntity.LegacyPardarId
                        };

                        // The update rewrites every column the row builds, including the cheque
                        // fields, keyed on LegacyPardarId.
                        if (paymentEntity.LegacyPardarId > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [ParDar] SET 
                                    [NoPerson]=@NoPerson, [Datec]=@Datec, 
                                    [NamePerson]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), 
                                    [TypePar]=@TypePar, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY), 
                                    [HesabNo]=@HesabNo, [CheckNo]=@CheckNo, [TypeBank]=@TypeBank, [NameBank]=@NameBank, 
                                    [Datecheck]=@Datecheck, [DateT]=@DateT, [UDate]=@Now, [Comment]=@Comment
                                WHERE [Auto]=@LegacyId", row, transaction);
                        }
                        else
                        {
                            paymentEntity.LegacyPardarId = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                                INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
                                VALUES (0, @NoPerson, @Datec, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), @TypePar, @Bed, CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, @CheckNo, @TypeBank, @NameBank, @Datecheck, 1, 0);
                                SELECT CAST(SCOPE_IDENTITY() AS INT);", row, transaction);
                        }
                    }
                    else
                    {
                        // The stored id is cleared after deletion, so a later change back inserts
                        // a fresh row.
                        if (paymentEntity.LegacyPardarId > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger,
                                "DELETE FROM [ParDar] WHERE [Auto]=@LegacyId",
                                new { LegacyId = paymentEntity.LegacyPardarId.Value }, transaction);
                            paymentEntity.LegacyPardarId = null;
                        }
                    }

                    // 2. If it is an inter-account transfer, record the transfer row inside ParDar
                    if (isXfer)
                    {
                        // A transfer is booked as two ParDar rows under transferPersonId with the
                        // same amount. One credits the target account and one debits the cash
                        // account; their ids are kept in LegacyPardarId2 and LegacyPardarId3.
                        var shamsiDateT = paymentEntity.TransactionDate.ToPersianDateString();

                        // bankName and branchName hold the target account's names only for
                        // transfers.
                        var transferRow = new
                        {
                            NoPerson = transferPersonId,
                            Datec = shamsiDateT,
                            NamePerson = "واريز و برداشت".ToLegacyString(),
                            TypePar = "پرداخت انتقال حساب ها".ToLegacyString(),
                            Bed = 0m,
                            Bes = paymentEntity.Amount,
                            HesabNo = transferAcctNo,
                            PassStr = "نشده".ToLegacyString(),
                            CheckNo = chequeNo.Truncate(15).ToLegacyString(),
                            TypeBank = bankName.Truncate(25).ToLegacyString(),
                            NameBank = branchName.Truncate(15).ToLegacyString(),
                            Datecheck = shamsiDateT,
                            DateT = shamsiDateT,
                            Now = TrueAppTime.TehranTime,
                            Comment = legacyComment,
                            LegacyId = paymentEntity.LegacyPardarId2
                        };

                        // The update rewrites the date, amounts, account, bank fields and comment,
                        // and resets TypePar2 to 12. NoPerson, NamePerson and TypePar keep their
                        // inserted values.
                        if (paymentEntity.LegacyPardarId2 > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [ParDar] SET 
                                    [Datec]=@Datec, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY),
                                    [HesabNo]=@HesabNo, [CheckNo]=@CheckNo, [TypeBank]=@TypeBank, [NameBank]=@NameBank, 
                                    [Datecheck]=@Datecheck, [DateT]=@DateT, [UDate]=@Now, [Comment]=@Comment, [TypePar2]=12
                                WHERE [Auto]=@LegacyId", transferRow, transaction);
                        }
                        else
                        {
                            // Transfer rows are inserted with IdPage -2 and TypePar2 12, and
                            // NamePerson is written as given, without a Person lookup.
                            paymentEntity.LegacyPardarId2 = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                                INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
                                VALUES (-2, @NoPerson, @Datec, @NamePerson, @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, @CheckNo, @TypeBank, @NameBank, @Datecheck, 1, 12);
                                SELECT CAST(SCOPE_IDENTITY() AS INT);", transferRow, transaction);
                        }

                        // 3. Record matching source row (debit side / برداشت از صندوق) of the transfer
                        var sourceRow = new
                        {
                            NoPerson = transferPersonId,
                            Datec = shamsiDateT,
                            NamePerson = "واريز و برداشت".ToLegacyString(),
                            TypePar = "برداشت انتقال حساب ها".ToLegacyString(),
                            Bed = paymentEntity.Amount,
                            Bes = 0m,
                            HesabNo = cashAccountId,
                            PassStr = "نشده".ToLegacyString(),
                            CheckNo = "",
                            TypeBank = "",
                            NameBank = "",
                            Datecheck = shamsiDateT,
                            DateT = shamsiDateT,
                            Now = TrueAppTime.TehranTime,
                            Comment = legacyComment,
                            LegacyId = paymentEntity.LegacyPardarId3
                        };

                        // The source side mirrors the target: Bed holds the amount on
                        // cashAccountId, and TypePar2 is 11.
                        if (paymentEntity.LegacyPardarId3 > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger, @"
                                UPDATE [ParDar] SET 
                                    [Datec]=@Datec, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY),
                                    [HesabNo]=@HesabNo, [CheckNo]=@CheckNo, [TypeBank]=@TypeBank, [NameBank]=@NameBank, 
                                    [Datecheck]=@Datecheck, [DateT]=@DateT, [UDate]=@Now, [Comment]=@Comment, [TypePar2]=11
                                WHERE [Auto]=@LegacyId", sourceRow, transaction);
                        }
                        else
                        {
                            // The insert writes an empty Datecheck, while updates set it to the
                            // transaction date.
                            paymentEntity.LegacyPardarId3 = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                                INSERT INTO [ParDar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [pass2], [TypePar2], [TypeBank], [NameBank], [CheckNo], [Datecheck])
                                VALUES (-2, @NoPerson, @Datec, @NamePerson, @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, 1, 11, @TypeBank, @NameBank, @CheckNo, '');
                                SELECT CAST(SCOPE_IDENTITY() AS INT);", sourceRow, transaction);
                        }
                    }
                    else
                    {
                        // پاکسازی سند انتقالی قبلی در صورت تعویض روش پرداخت (مثلاً تغییر از انتقال بانکی به نقد)
                        if (paymentEntity.LegacyPardarId2.HasValue && paymentEntity.LegacyPardarId2.Value > 0)
                        {
                            // When the payment is no longer a transfer, for example after
                            // switching from POS to Cash, leftover transfer rows from an earlier
                            // sync are deleted and their ids cleared.
                            await connection.LoggedExecuteAsync(_logger,
                                "DELETE FROM [ParDar] WHERE [Auto]=@LegacyId",
                                new { LegacyId = paymentEntity.LegacyPardarId2.Value }, transaction);
                            paymentEntity.LegacyPardarId2 = null;
                        }
                        
                        // The source row is removed the same way as the target row, so neither
                        // side of the pair is left behind.
                        if (paymentEntity.LegacyPardarId3.HasValue && paymentEntity.LegacyPardarId3.Value > 0)
                        {
                            await connection.LoggedExecuteAsync(_logger,
                                "DELETE FROM [ParDar] WHERE [Auto]=@LegacyId",
                                new { LegacyId = paymentEntity.LegacyPardarId3.Value }, transaction);
                            paymentEntity.LegacyPardarId3 = null;
                        }
                    }
                }
            }
        }, "SalesInvoice", invoice.Id, ct);
    }
}
