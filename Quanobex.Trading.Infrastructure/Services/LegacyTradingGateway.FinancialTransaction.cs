/*
 * Mirrors one FinancialTransaction into the legacy Pardar ledger table through Dapper, inserting
 * new rows or updating the ones whose ids are already stored on the entity. The single method runs
 * inside ExecuteInLegacyAsync, and every statement is passed the same connection and transaction.
 * Internal transfers become a withdrawal row and a deposit row and then return early. Every other
 * direction becomes one main row; cheques may also get a status row for return or pass, and
 * endorsed cheques are cross-linked to their source cheque row. New identity values are written
 * back onto the trx entity in memory, so later calls update those rows instead of inserting
 * duplicates.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Utils;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LegacyTradingGateway : ILegacyTradingGateway
{

    /// <summary>
    /// cashAccountId is the fallback legacy account whenever no bank account resolves.
    /// discountAccountId receives discount postings. transferPersonId is the NoPerson used on both
    /// transfer rows. sourceLegacyPardarId is the Pardar row of the cheque being endorsed, and it
    /// is read only when the method is EndorsedCheque.
    /// </summary>
    public async Task UpsertFinancialTransactionToLegacyAsync(FinancialTransaction trx, int cashAccountId, int discountAccountId, int transferPersonId, int? sourceLegacyPardarId, CancellationToken ct)
    {
        // The lambda receives the connection and transaction, and the trailing arguments tag the
        // work with "FinancialTransaction" and trx.Id. A return inside the lambda ends only the
        // lambda.
        await ExecuteInLegacyAsync(async (connection, transaction) =>
        {

        var datec = trx.TransactionDate.ToPersianDateString("/");
        // A shipper source takes priority over the person. If ShipperSource is set but its
        // LegacyPersonId is null, noPerson is 0 even when a Person is attached.
        var noPerson = trx.ShipperSource != null ? trx.ShipperSource.LegacyPersonId ?? 0 : trx.Person?.LegacyId ?? 0;
        // When ShipperSource is set its Title is used as is; the fallback label applies only when
        // there is no shipper and no person name.
        var namePerson = (trx.ShipperSource != null ? trx.ShipperSource.Title : trx.Person?.FullName ?? "نامشخص").Truncate(30).ToLegacyString();
        // Falls back to the transaction date, so datecon is never null. It feeds DateT, the
        // passed-cheque DateVosol and the status row's Datec.
        var datecon = trx.SettlementDate?.ToPersianDateString("/") ?? datec;
        var tarikhCheckview = "نشده".ToLegacyString();
        
            // Default Pass label for the main row; only Passed and Returned pick different text.
            if (trx.ChequeStatus == ChequeStatus.Passed) tarikhCheckview = "شده".ToLegacyString();
        else if (trx.ChequeStatus == ChequeStatus.Returned) tarikhCheckview = "برگشت".ToLegacyString();
        else if (trx.ChequeStatus == ChequeStatus.Passed) tarikhCheckview = "نشده".ToLegacyString();

        var exp = trx.Description ?? "";
        // When an advance contract id is present, its code is appended to the description. For
        // example, description "X" with code "AC-12" becomes "X (<label> AC-12)", and an empty
        // description becomes just the label and code.
        if (trx.AdvanceContractId != null && trx.AdvanceContractId > 0)
        {
            // Goes through EF Core rather than the legacy connection, so this read is not part of
            // the legacy transaction.
            var contract = await _dbContext.AdvanceContracts.FirstOrDefaultAsync(c => c.Id == trx.AdvanceContractId, ct);

            if (contract != null)
            {
                var baseDescAdv = $"بابت مساعده {contract.ContractCode}";
                exp = string.IsNullOrWhiteSpace(exp) ? baseDescAdv : $"{exp} ({baseDescAdv})";
            }
        }

        // For discounts this replaces the whole description, including any advance-contract suffix
        // added just above.
        if (trx.Method == PaymentMethod.Discount)
        {
            exp = "تـخـفـيـف";
        }

            if (trx.Direction == TransactionDirection.InternalTransfer)
        {
            // A set foreign key is not enough: if the navigation property isn't loaded or its
            // LegacyId is null, the cash account is used instead.
            var destAccountId = trx.DestinationBankAccountId.HasValue ? (trx.DestinationBankAccount?.LegacyId ?? cashAccountId) : cashAccountId;
            var srcAccountId = trx.SystemBankAccountId.HasValue ? (trx.SystemBankAccount?.LegacyId ?? cashAccountId) : cashAccountId;

            string srcAccountName = "";
            string srcAccountBank = "";
            // Name lookups are skipped for the cash account, the discount account and non-positive
            // ids, so those accounts keep empty bank and name strings.
            if (srcAccountId > 0 && srcAccountId != cashAccountId && srcAccountId != discountAccountId)
            {
                // The query reads through dynamic, so NameBank and NameSh are cast with as string;
                // a missing row or a non-string value leaves the empty defaults in place.
                var srcAccount = await connection.LoggedQueryFirstOrDefaultAsync(_logger, "SELECT NameBank, NameSh FROM [Hesab] WHERE HesabNo = @Id", new { Id = srcAccountId }, transaction: transaction);
                if (srcAccount != null)
                {
                    var nameBank = srcAccount.NameBank as string;
                    srcAccountBank = nameBank ?? "";
                    var nameSh = srcAccount.NameSh as string;
                    srcAccountName = nameSh ?? "";
                }
            }

            string destAccountName = "";
            string destAccountBank = "";
            if (destAccountId > 0 && destAccountId != cashAccountId && destAccountId != discountAccountId)
            {
                var destAccount = await connection.LoggedQueryFirstOrDefaultAsync(_logger, "SELECT NameBank, NameSh FROM [Hesab] WHERE HesabNo = @Id", new { Id = destAccountId }, transaction: transaction);
                if (destAccount != null)
                {
                    var nameBank = destAccount.NameBank as string;
                    destAccountBank = nameBank ?? "";
                    var nameSh = destAccount.NameSh as string;
                    destAccountName = nameSh ?? "";
                }
            }
            // The cash account gets a fixed label. Any other account gets "bank shortname"
            // trimmed, which is empty when the lookup found nothing.
            var srcAccountLabel = srcAccountId == cashAccountId ? "صندوق" : $"{srcAccountBank} {srcAccountName}".Trim();
            var destAccountLabel = destAccountId == cashAccountId ? "صندوق" : $"{destAccountBank} {destAccountName}".Trim();
            
            // destExp describes where the money went and is written on the withdrawal row, which
            // sits on the source account. srcExp is the mirror text for the deposit row on the
            // destination account.
            var destExp = string.IsNullOrWhiteSpace(exp) ? $"انتقال به کد {destAccountId} {destAccountLabel}" : $"{exp} (انتقال به کد {destAccountId} {destAccountLabel})";
            var srcExp = string.IsNullOrWhiteSpace(exp) ? $"دریافت از کد {srcAccountId} {srcAccountLabel}" : $"{exp} (دریافت از کد {srcAccountId} {srcAccountLabel})";

            // The withdrawal row posts the amount to Bed on srcAccountId, with the source
            // account's bank details.
            var destSameLegacyTransfer = new
            {
                NoPerson = transferPersonId,
                Datec = datec,
                NamePerson = "واريز و برداشت".ToLegacyString(),
                Amount = trx.Amount,
                HesabNo = srcAccountId,
                TypeParStr = "برداشت انتقال حساب ها".ToLegacyString(),
                PassStr = "نشده".ToLegacyString(),
                Comment = destExp.Truncate(50).ToLegacyString(),
                DateT = datec,
                Now = TrueAppTime.TehranTime,
                TypeBank = srcAccountBank.Truncate(25).ToLegacyString(),
                NameBank = srcAccountName.Truncate(15).ToLegacyString(),
                CheckNo = ""
            };
            // The deposit row posts the amount to Bes on destAccountId. Both rows share the
            // person, date and timestamp.
            var srcSameLegacyTransfer = new
            {
                NoPerson = transferPersonId,
                Datec = datec,
                NamePerson = "واريز و برداشت".ToLegacyString(),
                Amount = trx.Amount,
                HesabNo = destAccountId,
                TypeParStr = "پرداخت انتقال حساب ها".ToLegacyString(),
                PassStr = "نشده".ToLegacyString(),
                Comment = srcExp.Truncate(50).ToLegacyString(),
                DateT = datec,
                Now = TrueAppTime.TehranTime,
                TypeBank = destAccountBank.Truncate(25).ToLegacyString(),
                NameBank = destAccountName.Truncate(15).ToLegacyString(),
                CheckNo = ""
            };

            // Withdrawal record
            if (trx.LegacyPardarId > 0)
            {
                // The update rewrites only the date, amounts, account, comment and bank fields.
                // NoPerson, NamePerson, TypePar and Pass keep the values set when the row was
                // inserted.
                const string updateSql = @"
                        UPDATE [Pardar] SET
                            [Datec] = @Datec, [Bed] = CAST(@Amount AS MONEY), [Bes] = 0, [HesabNo] = @HesabNo, [Comment] = @Comment, [TypeBank] = @TypeBank, [NameBank] = @NameBank, [UDate] = @Now, [TypePar2] = 11
                        WHERE [Auto] = @LegacyId";
                // Passes a field subset plus LegacyId, since the update names only those
                // parameters.
                await connection.LoggedExecuteAsync(_logger, updateSql, new { destSameLegacyTransfer.Datec, destSameLegacyTransfer.Amount, destSameLegacyTransfer.HesabNo, destSameLegacyTransfer.Comment, destSameLegacyTransfer.TypeBank, destSameLegacyTransfer.NameBank, destSameLegacyTransfer.Now, LegacyId = trx.LegacyPardarId.Value }, transaction: transaction);
            }
            else
            {
                // The INSERT and SCOPE_IDENTITY run in one batch on this connection, so the
                // returned id is the row just inserted.
                var id = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Pardar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bes], [Bed], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [pass2], [TypePar2], [TypeBank], [NameBank], [CheckNo], [Datecheck])
                        VALUES (-2, @NoPerson, @Datec, @NamePerson, @TypeParStr, 0, CAST(@Amount AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, 1, 11, @TypeBank, @NameBank, @CheckNo, '');
                        SELECT CAST(SCOPE_IDENTITY() AS INT);
                    ", destSameLegacyTransfer, transaction: transaction, commandTimeout: 15);
                // Stored back so a later call for the same transfer takes the update branch.
                trx.LegacyPardarId = id;
            }

            // Deposit record
            if (trx.LegacyPardarId2 > 0)
            {
                // TypePar2 is set to 12 here and 11 on the withdrawal row, which tells the two
                // rows of a transfer apart. Bed and Bes are swapped relative to the withdrawal.
                const string updateSql = @"
                        UPDATE [Pardar] SET
                            [Datec] = @Datec, [Bes] = CAST(@Amount AS MONEY), [Bed] = 0, [HesabNo] = @HesabNo, [Comment] = @Comment, [TypeBank] = @TypeBank, [NameBank] = @NameBank, [UDate] = @Now, [TypePar2] = 12
                        WHERE [Auto] = @LegacyId";
                await connection.LoggedExecuteAsync(_logger, updateSql, new { srcSameLegacyTransfer.Datec, srcSameLegacyTransfer.Amount, srcSameLegacyTransfer.HesabNo, srcSameLegacyTransfer.Comment, srcSameLegacyTransfer.TypeBank, srcSameLegacyTransfer.NameBank, srcSameLegacyTransfer.Now, LegacyId = trx.LegacyPardarId2.Value }, transaction: transaction);
            }
            else
            {
                var id = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Pardar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bes], [Bed], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [pass2], [TypePar2], [TypeBank], [NameBank], [CheckNo], [Datecheck])
                        VALUES (-2, @NoPerson, @Datec, @NamePerson, @TypeParStr, CAST(@Amount AS MONEY), 0, 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, 1, 12, @TypeBank, @NameBank, @CheckNo, '');
                        SELECT CAST(SCOPE_IDENTITY() AS INT);
                    ", srcSameLegacyTransfer, transaction: transaction, commandTimeout: 15);
                // For transfers LegacyPardarId2 holds the deposit row. For cheques the same
                // property holds the status row.
                trx.LegacyPardarId2 = id;
            }

            // Ends the lambda, so transfers skip the main-row logic below, the status-row handling
            // and the LegacyPardarId3 cleanup.
            return; // Handled both transactions
        }

        // Each direction arm also requires a specific method, so Discount and EndorsedCheque never
        // match them and fall to their own arms. Any other combination gets the miscellaneous
        // label.
        var typePar = trx.Direction switch
        {
                TransactionDirection.Receipt when (trx.Method == PaymentMethod.Cash) => "دريافت نقد",
                TransactionDirection.Payment when (trx.Method == PaymentMethod.Cash) => "پرداخت نقد",

                TransactionDirection.Receipt when (trx.Method == PaymentMethod.Transfer) => "دريافت حواله",
                TransactionDirection.Payment when (trx.Method == PaymentMethod.Transfer) => "پرداخت حواله",

                TransactionDirection.Receipt when (trx.Method == PaymentMethod.Cheque) => "دريافت چك",
                TransactionDirection.Payment when (trx.Method == PaymentMethod.Cheque) => "پرداخت چك",

                TransactionDirection.Receipt when (trx.Method == PaymentMethod.GuaranteeCheque) => "دريافت چك",
                TransactionDirection.Payment when (trx.Method == PaymentMethod.GuaranteeCheque) => "پرداخت چك",

                TransactionDirection.Receipt when (trx.Method == PaymentMethod.Pos) => "دريافت حواله",
                TransactionDirection.Payment when (trx.Method == PaymentMethod.Pos) => "پرداخت حواله",

            _ when (trx.Method == PaymentMethod.Discount) => "متفرقه",
                _ when (trx.Method == PaymentMethod.EndorsedCheque) => "خرج چك",
            _ => "متفرقه",
        };

        if (trx.TrackingCode != null)
        {
            // Invoice worker and discount postings are always labelled miscellaneous, whatever
            // direction or method the switch chose.
            if (trx.TrackingCode.StartsWith("Invoice_Worker_") || trx.TrackingCode.StartsWith("Invoice_Discount_"))
            {
                typePar = "متفرقه";
            }
        }

        // khCh stays 0 and dateVosolVal stays null unless the cases below apply; a null value
        // keeps DateVosol out of the insert and clears it on update.
        int khCh = 0;
        string dateVosolVal = null;

            // An endorsement stores the negated source row id in KhCh and the source id as text in
            // DateVosol. For source row 500, KhCh is -500 and DateVosol is "500".
            if (trx.Method == PaymentMethod.EndorsedCheque && sourceLegacyPardarId.HasValue)
        {
            khCh = -sourceLegacyPardarId.Value;
            dateVosolVal = sourceLegacyPardarId.Value.ToString().ToLegacyString();
        }
            else if (trx.Method == PaymentMethod.Cheque || trx.Method == PaymentMethod.GuaranteeCheque)
        {
                // A passed cheque records the settlement date as its DateVosol; an endorsed one
                // records the zero date. Other statuses leave it null.
                if (trx.ChequeStatus == ChequeStatus.Passed)
            {
                dateVosolVal = datecon;
            }
                else if (trx.ChequeStatus == ChequeStatus.Endorsed)
            {
                dateVosolVal = "0000/00/00".ToLegacyString();
            }
        }

        int workerCashAccountId = 14;
        // The worker account id defaults to 14. It is replaced by Kargari.Code from the
        // Legacy.SystemCodes setting when that setting parses. Bad JSON, a missing Code or a
        // non-integer Code is ignored silently, and the default is kept.
        string? systemCodesJson = await _globalSettingService.GetValueAsync<string>("Legacy.SystemCodes", "", ct);
        // The setting is read with an empty default, so an absent setting skips parsing and keeps
        // the worker account at 14.
        if (!string.IsNullOrEmpty(systemCodesJson))
        {
            try
            {
                var el = System.Text.Json.JsonDocument.Parse(systemCodesJson).RootElement;
                if (el.TryGetProperty("Kargari", out var acc))
                {
                    var id = acc.GetProperty("Code");
                    workerCashAccountId = id.GetInt32();
                }
            }
            catch { }
        }

        // Determine HesabNo
        var hesabno = cashAccountId;
        // Account priority is: Discount method, then a discount-invoice tracking code, then a
        // worker-invoice tracking code, then the system bank account's LegacyId, and finally the
        // cash account. A Cash payment with a bank account whose LegacyId is null still posts to
        // cashAccountId.
        if (trx.Method == PaymentMethod.Discount)
        {
            hesabno = discountAccountId;
        }
        else if (trx.TrackingCode != null && trx.TrackingCode.StartsWith("Invoice_Discount_"))
        {
            hesabno = discountAccountId;
        }
        else if (trx.TrackingCode != null && trx.TrackingCode.StartsWith("Invoice_Worker_"))
        {
            hesabno = workerCashAccountId;
        }
        else if (trx.SystemBankAccountId.HasValue)
        {
            hesabno = trx.SystemBankAccount?.LegacyId ?? cashAccountId;
        }

            // A guarantee cheque is posted at a nominal 1 and its real amount is written into the
            // comment further down. For a 5,000,000 guarantee receipt, Bes is 1 and Bed is 0.
            var pbed = trx.Method == PaymentMethod.GuaranteeCheque ? 1m : trx.Amount;
            // Only Payment and Receipt produce a non-zero side. Any other direction that reaches
            // here posts 0 to both Bed and Bes.
            var bed = trx.Direction == TransactionDirection.Payment ? pbed : 0m;
            var bes = trx.Direction == TransactionDirection.Receipt ? pbed : 0m;
        var chequeNo = "";
        var chequeBank = "";
        var chequeBranch = "";

            // Cheques carry their own number, bank and branch. Transfer, POS and cash rows reuse
            // CheckNo for the tracking code, and other methods leave all three empty.
            if (trx.Method == PaymentMethod.Cheque || trx.Method == PaymentMethod.GuaranteeCheque || trx.Method == PaymentMethod.EndorsedCheque)
        {
            chequeNo = trx.ChequeNumber ?? "";
            chequeBank = trx.ChequeBankName ?? "";
            chequeBranch = trx.ChequeBranchName ?? "";
        }
            else if (trx.Method == PaymentMethod.Transfer || trx.Method == PaymentMethod.Pos || trx.Method == PaymentMethod.Cash)
        {
            chequeNo = trx.TrackingCode ?? "";
        }

            // For non-cheque rows on a real bank account (including the worker account), the bank
            // and branch columns are filled from that account's legacy Hesab record.
            if (trx.Method != PaymentMethod.Cheque && trx.Method != PaymentMethod.GuaranteeCheque && trx.Method != PaymentMethod.EndorsedCheque && hesabno > 0 && hesabno != cashAccountId && hesabno != discountAccountId)
        {
            dynamic? bankInfo = await connection.LoggedQueryFirstOrDefaultAsync(_logger, "SELECT NameBank, NameSh FROM [Hesab] WHERE HesabNo = @Id", new { Id = hesabno }, transaction: transaction);
            if (bankInfo != null)
            {
                chequeBank = bankInfo.NameBank as string ?? "";
                chequeBranch = bankInfo.NameSh as string ?? "";
            }
        }

        // These defaults apply only when the entity has no description. The earlier Discount
        // branch has already replaced exp regardless.
        if (trx.Method == PaymentMethod.Discount && string.IsNullOrWhiteSpace(trx.Description))
        {
            exp = "تـخـفـيـف";
        }
        else if (trx.TrackingCode != null && trx.TrackingCode.StartsWith("Invoice_Discount_") && string.IsNullOrWhiteSpace(trx.Description))
        {
            exp = "تـخـفـيـف";
        }
        else if (trx.TrackingCode != null && trx.TrackingCode.StartsWith("Invoice_Worker_") && string.IsNullOrWhiteSpace(trx.Description))
        {
            exp = "کارگري";
        }

            // Appends the true amount, because Bed or Bes holds only the nominal 1 for guarantee
            // cheques.
            if (trx.Method == PaymentMethod.GuaranteeCheque && trx.Amount > 0)
        {
            var posAmountStr = $"مبلغ: {trx.Amount:N0}";
            exp = string.IsNullOrWhiteSpace(exp) ? posAmountStr : $"{exp} - {posAmountStr}";
        }

        // Serves as the parameter object for the insert; the update below passes a field subset of
        // it.
        var updateMsg = new
        {
            NoPerson = noPerson,
            Datec = datec,
            NamePerson = namePerson.Truncate(30).ToLegacyString(),
            TypePar = typePar.Truncate(25).ToLegacyString(),
            Bed = bed,
            Bes = bes,
            HesabNo = hesabno,
            CheckNo = chequeNo.Truncate(15).ToLegacyString(),
            TypeBank = chequeBank.Truncate(25).ToLegacyString(),
            NameBank = chequeBranch.Truncate(15).ToLegacyString(),
            Datecheck = trx.ChequeDueDate?.ToPersianDateString("/") ?? "",
            PassStr = tarikhCheckview,
            KhCh = khCh,
            DateT = datecon,
            Now = TrueAppTime.TehranTime,
            LegacyId = trx.LegacyPardarId,
            DateVosol = dateVosolVal,
            Comment = exp.Truncate(50).ToLegacyString()
        };

        var legacyId = trx.LegacyPardarId ?? 0;
        
        // The main row differs from transfer rows: IdPage is 0, TypePar2 is 0 and KhCh comes from
        // the endorsement logic.
        var baseCols = "[IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2]";
        var baseVals = "0, @NoPerson, @Datec, @NamePerson, @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, @KhCh, @DateT, @Now, @Now, @CheckNo, @TypeBank, @NameBank, @Datecheck, 1, 0";

        // The column is added only with a value; otherwise the insert omits DateVosol and leaves
        // it to the column default.
        if (dateVosolVal != null)
        {
            baseCols += ", [DateVosol]";
            baseVals += ", @DateVosol";
        }

        if (legacyId > 0)
        {
            trx.LegacyPardarId = legacyId;
            
            // If this is a ChequeEndorsement transaction,
            // ensure any legacy cheques that used this id as their KhCh are returned to pending.
                if (trx.Method == PaymentMethod.EndorsedCheque)
            {
                await connection.LoggedExecuteAsync(_logger, "UPDATE [ParDar] SET [KhCh] = 0, [DateVosol] = NULL WHERE [KhCh] = @OldEndorseId AND [TypePar] = N'دريافت چك'", new { OldEndorseId = legacyId }, transaction: transaction);
            }

            // NamePerson prefers the legacy Person table's NameFamily for this NoPerson and falls
            // back to the computed name; either way it is cast to VARCHAR(30).
            string updateSql = @"
                    UPDATE [Pardar] SET 
                        [NoPerson]=@NoPerson,
                        [NamePerson]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)),
                        [Datec]=@Datec, [TypePar]=@TypePar, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY),
                        [HesabNo]=@HesabNo, [CheckNo]=@CheckNo, [TypeBank]=@TypeBank, [NameBank]=@NameBank, [Datecheck]=@Datecheck,
                        [Comment]=@Comment, [Pass]=@PassStr, [KhCh]=@KhCh, [UDate]=@Now, [DateT]=@DateT";
            
            // DateVosol is cleared explicitly when there is no value, so a cheque that is no
            // longer passed or endorsed loses its earlier date.
            if (dateVosolVal != null)
                updateSql += ", [DateVosol]=@DateVosol";
            else
                updateSql += ", [DateVosol]=NULL";
                
            updateSql += " WHERE [Auto]=@LegacyId";
            await connection.LoggedExecuteAsync(_logger, updateSql, new { updateMsg.NoPerson, updateMsg.NamePerson, updateMsg.Datec, updateMsg.TypePar, updateMsg.Bed, updateMsg.Bes, updateMsg.HesabNo, updateMsg.CheckNo, updateMsg.TypeBank, updateMsg.NameBank, updateMsg.Datecheck, updateMsg.Comment, updateMsg.PassStr, updateMsg.KhCh, updateMsg.Now, updateMsg.DateT, updateMsg.DateVosol, LegacyId = legacyId }, transaction: transaction, commandTimeout: 10);
        }
        else
        {
            // Fallback: If NamePerson is missing from legacy Person, fill it via subquery inside insert
            var finalCols = baseCols;
            // Only the fixed @NamePerson token is replaced; values are still bound as parameters,
            // and the interpolation inserts only the fixed column and value strings.
            var finalVals = baseVals.Replace("@NamePerson", "CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30))");

            var id = await connection.LoggedQuerySingleAsync<int>(_logger, $@"
                    INSERT INTO [Pardar] ({finalCols}) VALUES ({finalVals});
                    SELECT CAST(SCOPE_IDENTITY() AS INT);
                ", updateMsg, transaction: transaction, commandTimeout: 10);
            // Recorded on the entity so the next call updates this row.
            trx.LegacyPardarId = id;
        }

        // Update source cheque in endorsement scenario
            if (trx.Method == PaymentMethod.EndorsedCheque && sourceLegacyPardarId.HasValue && trx.LegacyPardarId.HasValue)
        {
            await connection.LoggedExecuteAsync(_logger, @"
                    UPDATE [ParDar] 
                    SET [KhCh] = @EndorseId, [DateVosol] = '0000/00/00' 
                    WHERE [Auto] = @SourceId AND [TypePar] = N'دريافت چك'",
                new { EndorseId = trx.LegacyPardarId.Value, SourceId = sourceLegacyPardarId.Value }, transaction: transaction);
        }

        // Handle Status Changes (Return / Passed)
            if ((trx.Method == PaymentMethod.Cheque || trx.Method == PaymentMethod.GuaranteeCheque) && 
            (trx.ChequeStatus == ChequeStatus.Returned || trx.ChequeStatus == ChequeStatus.Passed))
        {
            var statusTypePar = "";
            decimal pBed, pBes;
            pBed = pBes = 0;
            var statusComment = "";

            if (trx.ChequeStatus == ChequeStatus.Returned)
            {
                statusTypePar = "چك برگشتي".ToLegacyString();
                statusComment = "برگشت".ToLegacyString();
                    pBed = trx.Direction == TransactionDirection.Receipt ? pbed : 0m;
                    pBes = trx.Direction == TransactionDirection.Payment ? pbed : 0m;
            }
            else if (trx.ChequeStatus == ChequeStatus.Passed)
            {
                    // A passed cheque's status row takes the opposite direction's cheque label:
                    // payment text for a receipt and receipt text for a payment.
                    statusTypePar = (trx.Direction == TransactionDirection.Receipt ? "پرداخت چك" : "دريافت چك").ToLegacyString();
                statusComment = "نشده".ToLegacyString();
                    pBed = trx.Direction == TransactionDirection.Receipt ? pbed : 0m;
                    pBes = trx.Direction == TransactionDirection.Payment ? pbed : 0m;
            }

            // Dated with datecon rather than the transaction date, and it reuses the main row's
            // account and cheque details.
            var hMsg = new
            {
                NoPerson = noPerson,
                Datec = datecon,
                NamePerson = namePerson.Truncate(30).ToLegacyString(),
                TypePar = statusTypePar,
                Bed = pBed,
                Bes = pBes,
                HesabNo = hesabno,
                PassStr = statusComment,
                CheckNo = chequeNo.Truncate(15).ToLegacyString(),
                TypeBank = chequeBank.Truncate(25).ToLegacyString(),
                NameBank = chequeBranch.Truncate(15).ToLegacyString(),
                Datecheck = trx.ChequeDueDate?.ToPersianDateString("/") ?? "",
                KhCh = 0,
                DateT = datecon,
                Now = TrueAppTime.TehranTime,
                LegacyId = trx.LegacyPardarId2,
                Comment = $"بابت {(trx.ChequeStatus == ChequeStatus.Returned ? "برگشت" : "عودت")} چک {chequeNo}".Truncate(50).ToLegacyString()
            };

            // The status row id lives in LegacyPardarId2, so an existing row is updated in place
            // when the status changes between Returned and Passed.
            if ((trx.LegacyPardarId2 ?? 0) > 0)
            {
                await connection.LoggedExecuteAsync(_logger, @"
                        UPDATE [Pardar] SET 
                            [NoPerson]=@NoPerson, [Datec]=@Datec, [NamePerson]=CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)),
                            [TypePar]=@TypePar, [Bed]=CAST(@Bed AS MONEY), [Bes]=CAST(@Bes AS MONEY), [HesabNo]=@HesabNo, [Pass]=@PassStr,
                            [CheckNo]=@CheckNo, [TypeBank]=@TypeBank, [NameBank]=@NameBank, [Datecheck]=@Datecheck, [DateT]=@DateT, [UDate]=@Now, [Comment]=@Comment
                        WHERE [Auto]=@LegacyId", hMsg, transaction: transaction, commandTimeout: 10);
            }
            else
            {
                // The new status row is inserted with KhCh 0, IdPage 0 and TypePar2 0, and its id
                // is stored directly on the entity.
                trx.LegacyPardarId2 = await connection.LoggedQuerySingleAsync<int>(_logger, @"
                        INSERT INTO [Pardar] ([IdPage], [NoPerson], [Datec], [NamePerson], [TypePar], [Bed], [Bes], [Monde], [HesabNo], [Pass], [Comment], [ch], [KhCh], [DateT], [CDate], [UDate], [CheckNo], [TypeBank], [NameBank], [Datecheck], [pass2], [TypePar2])
                        VALUES (0, @NoPerson, @Datec, CAST(ISNULL((SELECT TOP 1 NameFamily FROM [Person] WHERE NoPerson = @NoPerson), @NamePerson) AS VARCHAR(30)), @TypePar, CAST(@Bed AS MONEY), CAST(@Bes AS MONEY), 0, @HesabNo, @PassStr, @Comment, 1, 0, @DateT, @Now, @Now, @CheckNo, @TypeBank, @NameBank, @Datecheck, 1, 0);
                        SELECT CAST(SCOPE_IDENTITY() AS INT);", hMsg, transaction: transaction, commandTimeout: 10);
            }
        }
            else if ((trx.LegacyPardarId2 ?? 0) > 0 && (trx.Method == PaymentMethod.Cheque || trx.Method == PaymentMethod.GuaranteeCheque))
        {
            await connection.LoggedExecuteAsync(_logger, "DELETE FROM [Pardar] WHERE [Auto]=@LegacyId", new { LegacyId = trx.LegacyPardarId2 }, transaction: transaction, commandTimeout: 10);
            trx.LegacyPardarId2 = null;
        }

            // A cheque still pending or endorsed also has any row recorded in LegacyPardarId3
            // deleted and its id cleared.
            if ((trx.LegacyPardarId3 ?? 0) > 0 && (trx.Method == PaymentMethod.Cheque || trx.Method == PaymentMethod.GuaranteeCheque) && trx.ChequeStatus != ChequeStatus.Returned && trx.ChequeStatus != ChequeStatus.Passed)
        {
            await connection.LoggedExecuteAsync(_logger, "DELETE FROM [Pardar] WHERE [Auto]=@LegacyId", new { LegacyId = trx.LegacyPardarId3 }, transaction: transaction, commandTimeout: 10);
            trx.LegacyPardarId3 = null;
        }
        }, "FinancialTransaction", trx.Id, ct);
    }
}
