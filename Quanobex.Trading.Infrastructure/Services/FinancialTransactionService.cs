/*
 * Records money movements (receipts, payments and transfers between the firm's own accounts, by
 * transfer, cheque or endorsed cheque) and reads one back as a form DTO. CreateAsync normalizes
 * text, checks the input rules for its direction and method, and for an endorsed cheque copies
 * data from the original cheque and marks that cheque Endorsed. It then issues a daily document
 * code, works out the fee and saves the entity. After the save it marks any linked freight payment
 * request as paid, updates any linked invoice and broadcasts a change notice. CreateBatchAsync
 * runs several creations inside one database transaction.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.Extensions.Logging;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class FinancialTransactionService : IFinancialTransactionService
{
    /// <summary>
    /// Every read and write here goes through this context. CreateBatchAsync opens its transaction
    /// on it, so the saves made inside CreateAsync join that transaction.
    /// </summary>
    private readonly TradingDbContext _dbContext;
    private readonly ILegacyTradingGateway _legacyGateway;
    private readonly ILegacyConnectionFactory _legacyFactory;
    private readonly IGlobalSettingService _globalSettingService;
    private readonly ISettingService _moduleSettingService;
    private readonly ITradingSettingsService _tradingSettingsService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILogger<FinancialTransactionService> _logger;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDateTime _dateTime;
    private readonly ITradingLocationResolver _tradingLocationResolver;

    public FinancialTransactionService(
        TradingDbContext dbContext,
        ILegacyTradingGateway legacyGateway,
        ILegacyConnectionFactory legacyFactory,
        IGlobalSettingService globalSettingService,
        ISettingService moduleSettingService,
        ITradingSettingsService tradingSettingsService,
        IAppNotificationService appNotificationService,
        ILogger<FinancialTransactionService> logger,
        ICurrentUserService currentUserService,
        IDateTime dateTime,
        ITradingLocationResolver tradingLocationResolver)
    {
        _dbContext = dbContext;
        _legacyGateway = legacyGateway;
        _legacyFactory = legacyFactory;
        _globalSettingService = globalSettingService;
        _moduleSettingService = moduleSettingService;
        _tradingSettingsService = tradingSettingsService;
        _appNotificationService = appNotificationService;
        _logger = logger;
        _currentUserService = currentUserService;
        _dateTime = dateTime;
        _tradingLocationResolver = tradingLocationResolver;
    }

    /// <summary>
    /// Reads the digit count from the finance settings and passes the prefix and every existing
    /// document code to the shared daily-code generator. IgnoreQueryFilters puts filtered rows,
    /// such as deleted ones, in that set too.
    /// </summary>
    private async Task<string> GenerateDocumentCodeAsync(int prefix, CancellationToken ct)
    {
        var finance = await _tradingSettingsService.GetFinanceSettingsAsync(ct);
        return await _dbContext.FinancialTransactions
            .IgnoreQueryFilters()
            .Select(x => x.DocumentCode)
            .GenerateNextDailyCodeAsync(prefix, finance.CodeDigits, ct);
    }

    /// <summary>
    /// Returns a nullable type, but throws instead of returning null when no row has the id.
    /// </summary>
    public async Task<CreateFinancialTransactionDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // Loads the entity untracked, together with the source cheque's person and shipper, so
        // both display names below can be built without further queries.
        var x = await _dbContext.FinancialTransactions
            .AsNoTracking()
            .Include(x => x.Person)
            .Include(x => x.ShipperSource)
            .Include(x => x.SourceTransaction!).ThenInclude(s => s!.Person)
            .Include(x => x.SourceTransaction!).ThenInclude(s => s!.ShipperSource)
            .Include(x => x.SalesInvoice)
            .Include(x => x.CargoManifest)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        if (x == null) throw new Exception("تراکنش یافت نشد.");

        string? sourceTransactionTitle = null;
        if (x.SourceTransaction != null)
        {
            var src = x.SourceTransaction;
            // The title takes the first non-null of issuer name, person name and shipper title,
            // then a placeholder, and adds the cheque number.
            sourceTransactionTitle = (src.ChequeIssuerName ?? src.Person?.FullName ?? src.ShipperSource?.Title ?? "نامشخص") + " - چک " + src.ChequeNumber;
        }

        // The display name checks the shipper first, then the person, the invoice's temporary
        // customer, the manifest's temporary driver and finally the cheque issuer.
        var personName = x.ShipperSource?.Title ?? x.Person?.FullName ?? x.SalesInvoice?.TemporaryCustomerName ?? x.CargoManifest?.TemporaryDriverName ?? x.ChequeIssuerName;

        return new CreateFinancialTransactionDto
        {
            LocationId = x.LocationId,
            DocumentCode = x.DocumentCode,
            Direction = x.Direction,
            Method = x.Method,
            TransactionTypeId = x.TransactionTypeId,
            Amount = x.Amount,
            FeeAmount = x.FeeAmount,
            PersonId = x.PersonId,
            ShipperSourceId = x.ShipperSourceId,
            SystemBankAccountId = x.SystemBankAccountId,
            DestinationBankAccountId = x.DestinationBankAccountId,
            TransactionDate = x.TransactionDate,
            Description = x.Description,
            TrackingCode = x.TrackingCode,
            TerminalId = x.TerminalId,
            PosCardNumber = x.PosCardNumber,
            PosResponseCode = x.PosResponseCode,
            PosResponseDescription = x.PosResponseDescription,
            PosSerialId = x.PosSerialId,
            PosTransactionDate = x.PosTransactionDate,
            ChequeNumber = x.ChequeNumber,
            ChequeBankName = x.ChequeBankName,
            ChequeBranchName = x.ChequeBranchName,
            ChequeDueDate = x.ChequeDueDate,
            SettlementDate = x.SettlementDate,
            ChequeStatus = x.ChequeStatus,
            Status = x.Status,
            ChequeIssuerName = x.ChequeIssuerName,
            ChequeIssuerNationalCode = x.ChequeIssuerNationalCode,
            SourceTransactionId = x.SourceTransactionId,
            SourceTransactionTitle = sourceTransactionTitle,
            PersonNameUI = personName,
            SalesInvoiceId = x.SalesInvoiceId,
            SalesInvoiceCode = x.SalesInvoice?.InvoiceCode,
            CargoManifestId = x.CargoManifestId,
            FreightPaymentRequestId = x.FreightPaymentRequestId,
            DocumentUrls = !string.IsNullOrWhiteSpace(x.DocumentUrls)
                ? JsonSerializer.Deserialize<List<string>>(x.DocumentUrls!) ?? new List<string>()
                : new List<string>()
        };
    }

    /// <summary>
    /// Wraps one CreateAsync call per input in one database transaction. CreateAsync saves after
    /// each item, so a later item's code generation and checks see the earlier items.
    /// </summary>
    public async Task<List<int>> CreateBatchAsync(List<CreateFinancialTransactionDto> inputs, CancellationToken ct = default)
    {
        using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
        try
        {
            var ids = new List<int>();
            foreach (var input in inputs)
            {
                ids.Add(await CreateAsync(input, ct));
            }
            await transaction.CommitAsync(ct);
            return ids;
        }
        catch
        {
            // Any failure undoes every item saved so far and rethrows, so a batch is stored whole
            // or not at all.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<int> CreateAsync(CreateFinancialTransactionDto input, CancellationToken ct = default)
    {
        // Normalizes the free-text fields before validation, so the required bank-name check below
        // sees the normalized value.
        input.Description = input.Description?.ToPersianString();
        input.ChequeBankName = input.ChequeBankName?.ToPersianString();
        input.ChequeBranchName = input.ChequeBranchName?.ToPersianString();
        input.ChequeIssuerName = input.ChequeIssuerName?.ToPersianString();

        // Receipts get prefix 4. Payments and internal transfers both get prefix 5.
        var prefix = input.Direction == TransactionDirection.Receipt ? 4 : 5;

        // A null Amount counts as zero. Endorsed cheques are exempt because their amount is
        // overwritten later from the source cheque.
        if (input.Amount.GetValueOrDefault() <= 0 && input.Method != PaymentMethod.EndorsedCheque)
            throw new Exception("مبلغ باید بیشتر از صفر باشد.");

        // A counterparty or an invoice is needed unless the entry is a transfer between the firm's
        // own accounts. A zero or negative id counts as no counterparty, as it is stored as null.
        if (!(input.PersonId > 0) && !(input.ShipperSourceId > 0) && input.Direction != TransactionDirection.InternalTransfer && input.SalesInvoiceId == null)
            throw new Exception("انتخاب طرف حساب یا فاکتور الزامی است.");

        // An endorsed cheque can only be spent as a payment.
        if (input.Method == PaymentMethod.EndorsedCheque && input.Direction != TransactionDirection.Payment)
            throw new Exception("خرج چک فقط در حالت «پرداخت وجه» مجاز است.");

        // An internal transfer must name two different accounts. Only HasValue is checked here,
        // not a positive id.
        if (input.Direction == TransactionDirection.InternalTransfer)
        {
            if (!input.SystemBankAccountId.HasValue || !input.DestinationBankAccountId.HasValue)
                throw new Exception("مشخص کردن حساب مبدأ و مقصد برای انتقال داخلی الزامی است.");
            if (input.SystemBankAccountId.Value == input.DestinationBankAccountId.Value)
                throw new Exception("حساب مبدأ و مقصد نمی‌توانند یکسان باشند.");
        }
        else if ((input.Method == PaymentMethod.Transfer ||
                 ((input.Method == PaymentMethod.Cheque || input.Method == PaymentMethod.EndorsedCheque) && (input.ChequeStatus == ChequeStatus.Passed || input.ChequeStatus == ChequeStatus.Endorsed))) &&
                 (input.SystemBankAccountId == null || input.SystemBankAccountId <= 0))
        {
            throw new Exception("انتخاب حساب بانکی/دستگاه کارتخوان در این وضعیت الزامی است.");
        }

        // These cheque fields are checked before an endorsed cheque's values are copied from its
        // source, so the caller must supply a number and due date even though they are replaced
        // later.
        if (input.Method == PaymentMethod.Cheque || input.Method == PaymentMethod.EndorsedCheque)
        {
            if (string.IsNullOrWhiteSpace(input.ChequeNumber))
                throw new Exception("شماره چک الزامی است.");
            if (input.ChequeDueDate == null)
                throw new Exception("تاریخ سررسید چک الزامی است.");

            if (input.Direction == TransactionDirection.Receipt && string.IsNullOrWhiteSpace(input.ChequeBankName))
                throw new Exception("وارد کردن بانک صادرکننده چک الزامی است.");
        }

        // Every cheque issued as a payment, including an endorsed one, must carry the recipient's
        // national code.
        if ((input.Method == PaymentMethod.Cheque || input.Method == PaymentMethod.EndorsedCheque) &&
            input.Direction == TransactionDirection.Payment &&
            string.IsNullOrWhiteSpace(input.ChequeIssuerNationalCode))
        {
            throw new Exception("ثبت کد/شناسه ملی گیرنده برای صدور چک پرداختی الزامی است.");
        }

        // Constraint: No check for temporary customers
        if (input.Method == PaymentMethod.EndorsedCheque || input.Method == PaymentMethod.Cheque)
        {
            // A cheque with no person or shipper must come through an invoice. The invoice's
            // customer is then checked.
            if (!(input.PersonId > 0) && !(input.ShipperSourceId > 0))
            {
                if (input.SalesInvoiceId == null)
                    throw new Exception("ثبت چک مستلزم مشخص بودن طرف حساب است.");

                var inv = await _dbContext.SalesInvoices.FindAsync(new object[] { input.SalesInvoiceId.Value }, ct);
                // A missing invoice does not block the cheque here. Only an invoice found with a
                // null CustomerId does.
                if (inv != null && inv.CustomerId == null)
                    throw new Exception("ثبت چک برای مشتری متفرقه مجاز نمی‌باشد.");
            }
        }

        // Constraint: No double spending of cheque
        if (input.Method == PaymentMethod.EndorsedCheque)
        {
            if (input.SourceTransactionId == null)
                throw new Exception("برای خرج چک، انتخاب چک اصلی الزامی است.");
            // Any non-deleted transaction that already points at this source cheque means it was
            // spent, so a cheque can be endorsed once.
            var alreadySpent = await _dbContext.FinancialTransactions.AnyAsync(x => x.SourceTransactionId == input.SourceTransactionId.Value && !x.IsDeleted, ct);
            if (alreadySpent)
                throw new Exception("این چک قبلاً خرج شده است.");

            // Loaded with tracking, so the status change below is written by the SaveChangesAsync
            // call after the new row is added.
            var sourceCheque = await _dbContext.FinancialTransactions
                .Include(x => x.Person)
                .Include(x => x.ShipperSource)
                .FirstOrDefaultAsync(x => x.Id == input.SourceTransactionId.Value, ct);
            // If no source row matches the id, the input's own cheque values are kept and nothing
            // is marked.
            if (sourceCheque != null)
            {
                input.ChequeNumber = sourceCheque.ChequeNumber;
                input.ChequeBankName = sourceCheque.ChequeBankName;
                input.ChequeBranchName = sourceCheque.ChequeBranchName;
                input.ChequeDueDate = sourceCheque.ChequeDueDate;
                input.ChequeIssuerName = sourceCheque.ChequeIssuerName ?? sourceCheque.Person?.FullName ?? sourceCheque.ShipperSource?.Title;
                // The amount comes from the source cheque, which is why a zero amount passed the
                // earlier check.
                input.Amount = sourceCheque.Amount;

                // Mark original cheque as Transferred (به دیگری واگذار شد)
                sourceCheque.ChequeStatus = Quanobex.Trading.Core.Enums.ChequeStatus.Endorsed;
                input.ChequeStatus = Quanobex.Trading.Core.Enums.ChequeStatus.Delivered;
            }
        }

        // Generated before the insert. Within one batch, earlier items are already saved in the
        // same transaction, so their codes are in the set the generator reads.
        var dailyCode = await GenerateDocumentCodeAsync(prefix, ct);

        // If selected date is today, automatically assign current datetime timestamp
        var targetDate = input.TransactionDate ?? TrueAppTime.TehranTime;
        if (targetDate.Date == TrueAppTime.TehranTime.Date)
        {
            targetDate = TrueAppTime.TehranTime;
        }

        // The fee is computed from the unrounded amount, while the stored Amount is rounded. For
        // example, 1500.6 is stored as 1501, but the fee uses 1500.6.
        var calculatedFee = await CalculateFeeAsync(input.TransactionTypeId, input.Amount.GetValueOrDefault(), ct);

        // PersonId and ShipperSourceId of zero or below are stored as null. Status defaults to
        // Success.
        var trx = new FinancialTransaction
        {
            LocationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(ct),
            DocumentCode = dailyCode,
            Direction = input.Direction,
            Method = input.Method,
            TransactionTypeId = input.TransactionTypeId,
            Amount = Math.Round(input.Amount.GetValueOrDefault(), 0),
            FeeAmount = calculatedFee,
            PersonId = input.PersonId > 0 ? input.PersonId : null,
            ShipperSourceId = input.ShipperSourceId > 0 ? input.ShipperSourceId : null,
            SystemBankAccountId = input.SystemBankAccountId,
            DestinationBankAccountId = input.DestinationBankAccountId,
            Status = input.Status ?? PaymentStatus.Success,

            TransactionDate = targetDate,
            Description = input.Description,
            TrackingCode = input.TrackingCode,

            TerminalId = input.TerminalId,
            PosCardNumber = input.PosCardNumber,
            PosResponseCode = input.PosResponseCode,
            PosResponseDescription = input.PosResponseDescription,
            PosSerialId = input.PosSerialId,
            PosTransactionDate = input.PosTransactionDate,

            ChequeNumber = input.ChequeNumber,
            ChequeBankName = input.ChequeBankName,
            ChequeBranchName = input.ChequeBranchName,
            ChequeDueDate = input.ChequeDueDate,
            SettlementDate = input.SettlementDate,
            ChequeStatus = input.ChequeStatus ?? (input.Method == PaymentMethod.Cheque ? (input.Direction == TransactionDirection.Payment ? Quanobex.Trading.Core.Enums.ChequeStatus.Registered : Quanobex.Trading.Core.Enums.ChequeStatus.Available) : (input.Method == PaymentMethod.EndorsedCheque ? Quanobex.Trading.Core.Enums.ChequeStatus.Delivered : null)),
            ChequeIssuerName = input.ChequeIssuerName,
            ChequeIssuerNationalCode = input.ChequeIssuerNationalCode,

            SourceTransactionId = input.SourceTransactionId,

            SalesInvoiceId = input.SalesInvoiceId,
            FreightPaymentRequestId = input.FreightPaymentRequestId,

            DocumentUrls = JsonSerializer.Serialize(input.DocumentUrls ?? new List<string>()),

            IsSyncedToLegacy = false
        };

        // The request is tracked, so its Paid status is saved together with the new transaction.
        // An id with no matching request is ignored.
        if (input.FreightPaymentRequestId != null)
        {
            var fpr = await _dbContext.FreightPaymentRequests.FindAsync(new object[] { input.FreightPaymentRequestId.Value }, ct);
            if (fpr != null)
            {
                fpr.Status = FreightPaymentRequestStatus.Paid;
            }
        }

        _dbContext.FinancialTransactions.Add(trx);
        // This save assigns trx.Id and writes the source cheque's Endorsed status.
        await _dbContext.SaveChangesAsync(ct);

        // Runs after the first save, so the new transaction is in the database when the invoice is
        // updated. The second save writes what that update changed.
        if (input.SalesInvoiceId != null)
        {
            await UpdateInvoiceStatusAsync(input.SalesInvoiceId.Value, ct);
            await _dbContext.SaveChangesAsync(ct);
        }

        // Sent once for each created transaction, including each item of a batch.
        await _appNotificationService.SendToAllAsync("LookupDataChanged", "Finance");

        return trx.Id;
    }
}
