using System.Data;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// Reads legacy sale cheques from the legacy Access DB, stages pending transactions
/// in QUANOBEX_Trading SQL Server, and polls the B+ Express CxCobrar (FacturaCierre=0)
/// endpoint for payment confirmation. On confirmation, updates TransmissionStatus
/// to AccountingConfirmed.
/// </summary>
public class TradingSyncService : ITradingSyncService
{
    private readonly TradingDbContext _db;
    private readonly ICommerciCustomerApiClient _customerApi;
    private readonly ICommerciReceivablesClient _receivablesClient;
    private readonly IConfiguration _config;
    private readonly ILogger<TradingSyncService> _logger;

    public TradingSyncService(
        TradingDbContext db,
        ICommerciCustomerApiClient customerApi,
        ICommerciReceivablesClient receivablesClient,
        IConfiguration config,
        ILogger<TradingSyncService> logger)
    {
        _db = db;
        _customerApi = customerApi;
        _receivablesClient = receivablesClient;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Full sync cycle:
    ///   1. Read new cheques from Access DB (SalesTrans WHERE Sent=0)
    ///   2. Create FinancialTransaction(AwaitingTransaction) for each unsynced cheque
    ///   3. Mark legacy cheques as synced (Sent=1)
    ///   4. Poll B+ for cheques pending accounting confirmation
    ///   5. Advance TransmissionStatus where B+ confirms
    /// </summary>
    public async Task<SyncResultDto> SyncFromLegacyAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        _logger.LogInformation("Starting legacy + B+ sync cycle at {Time}", now);

        var result = new SyncResultDto();
        // A missing connection string is passed on as null. The failure surfaces inside phase 1,
        // and phase 1 catches it there.
        var accessConnectionString = _config.GetConnectionString("AccessTradingDb");

        try
        {
            // ── Phase 1: Pull new sale cheques from legacy Access DB ──
            var legacySales = await SyncLegacySalesAsync(accessConnectionString!, result, ct);

            // ── Phase 2: Poll B+ for accounting confirmation ──
            await SyncBPlusConfirmationsAsync(result, now, ct);

            // ── Phase 3: Count still-awaiting transactions ──
            result.MarketPricesFetched = await _db.FinancialTransactions
                .CountAsync(t => t.TransmissionStatus == TransmissionStatus.AwaitingTransaction, ct);
        }
        catch (Exception ex)
        {
            // Failures are only logged. The caller still gets a result holding whatever counts
            // were reached.
            _logger.LogError(ex, "Legacy/B+ sync cycle failed");
        }

        _logger.LogInformation(
            "Sync cycle complete: {Sales} sales synced, {Confirmed} confirmed by B+, {Pending} awaiting",
            result.LegacySalesSynced, result.ConfirmedByBPlusCount, result.MarketPricesFetched);

        return result;
    }

    /// <summary>
    /// Returns pending transactions from the QUANOBEX_Trading SQL Server staging database.
    /// </summary>
    public async Task<PagedResultDto<PendingSyncRecordDto>> GetPendingSyncRecordsAsync(
        int page, int pageSize, CancellationToken ct = default)
    {
        var query = _db.FinancialTransactions
            .Where(t => t.TransmissionStatus == TransmissionStatus.AwaitingTransaction &&
                        !t.IsDeleted)
            .OrderByDescending(t => t.TransmissionDateTime);

        // The total is counted before paging, so it covers every pending row, not just one page.
        var totalCount = await query.CountAsync(ct);

        var items = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(t => new PendingSyncRecordDto
            {
                Id = t.Id,
                LegacyFactNo = t.LegacyFactNo,
                CustomerNo = t.CustomerNo,
                ProductBarcode = null,
                Amount = t.Amount,
                TransmissionStatus = t.TransmissionStatus.ToString(),
                TransmissionType = t.TransmissionType.ToString(),
                TransmissionDateTime = t.TransmissionDateTime
            })
            .ToListAsync(ct);

        return PagedResultDto<PendingSyncRecordDto>.Create(items, totalCount, page, pageSize);
    }

    // ═════════════════════════════════════════════════════════════════
    // Phase 1: Legacy Sale Cheques (SalesTrans WHERE Sent=0)
    // ═════════════════════════════════════════════════════════════════

    /// <summary>
    /// Reads unsynced sale cheques from the legacy Access DB, creates
    /// FinancialTransaction(AwaitingTransaction) records, and marks
    /// the legacy records as Sent=1.
    /// </summary>
    private async Task<List<(int LegacyFactNo, int CustomerNo)>> SyncLegacySalesAsync(
        string accessConnectionString, SyncResultDto result, CancellationToken ct)
    {
        var createdPairs = new List<(int LegacyFactNo, int CustomerNo)>();

        try
        {
            _logger.LogInformation("Reading unsynced sale cheques from legacy Access DB...");

            var saleCheques = await ReadLegacySaleChequesAsync(accessConnectionString);

            if (saleCheques.Count == 0)
            {
                _logger.LogInformation("No unsynced sale cheques found.");
                return createdPairs;
            }

            // Build the business unit map ONCE — avoids N+1 queries per cheque
            var buMap = await BuildBusinessUnitMapAsync();

            var createdLegacyNos = new List<int>();

            foreach (var cheque in saleCheques)
            {
                var legacyFactNo = cheque.FactNo;

                // Check if we already have a transaction for this cheque (idempotency)
                var exists = await _db.FinancialTransactions
                    .AnyAsync(t => t.LegacyFactNo == legacyFactNo, ct);
                if (exists)
                {
                    // The row already exists, so the cheque is queued for Sent=1 again. A cheque
                    // that was saved earlier but never marked gets marked here, and no duplicate
                    // transaction is created.
                    createdLegacyNos.Add(legacyFactNo); // still mark as synced
                    continue;
                }

                // Get the business unit for this cheque's operation area
                if ((cheque.CC is null || !buMap.TryGetValue(cheque.CC, out var businessUnitId))
                    && !buMap.TryGetValue("DEFAULT", out businessUnitId))
                    continue;

                // Map PaymentType from FormaPago (1=CASH, 2=CARD)
                var paymentType = cheque.FormaPago == 2
                    ? PaymentType.CreditCard
                    : PaymentType.Cash;

                // Taken per cheque, so CreatedAt and TransmissionDateTime differ slightly across
                // one batch.
                var now = DateTime.UtcNow;

                // LegacyDate is the business calendar date only — no clock time.
                // Sent always indicates whether the cheque has been synced.
                var transaction = new FinancialTransaction
                {
                    LegacyFactNo = legacyFactNo,
                    LegacyDate = cheque.Fec.Date,
                    CustomerNo = cheque.IdCliente ?? 0,
                    ProductBarcode = cheque.Producto ?? string.Empty,
                    WeightingScaleNo = cheque.IdBascula,
                    ContainerUnits = cheque.Cantidad > int.MaxValue ? int.MaxValue : (int)cheque.Cantidad,
                    HumidityCondition = cheque.HumedadR,
                    Amount = cheque.Total,
                    PaymentType = paymentType,
                    TransmissionStatus = TransmissionStatus.AwaitingTransaction,
                    IsReprocessed = false,
                    TransmissionDateTime = now,
                    BusinessUnitId = businessUnitId,
                    CreatedAt = now,
                    CreatedBy = Guid.Empty,
                };

                _db.FinancialTransactions.Add(transaction);
                result.LegacySalesSynced++;
                createdPairs.Add((legacyFactNo, cheque.IdCliente ?? 0));

                // Track synced cheques so we can mark them Sent=1 afterward
                createdLegacyNos.Add(legacyFactNo);
            }

            if (createdLegacyNos.Count > 0)
            {
                // The new rows are saved before Sent=1 is written to the legacy table. If marking
                // then fails, the next cycle finds these rows through the LegacyFactNo check and
                // marks them again. If the save fails, nothing is marked.
                await _db.SaveChangesAsync(ct);
                _logger.LogInformation(
                    "Created {Count} FinancialTransaction records from legacy sales",
                    result.LegacySalesSynced);

                // Now mark the legacy cheques as synced in Access DB
                await MarkLegacyChequesAsSyncedAsync(accessConnectionString, createdLegacyNos);
            }
            else
            {
                _logger.LogInformation("All legacy cheques already synced to QUANOBEX_Trading.");
            }
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Legacy sales sync failed: {ex.Message}");
            _logger.LogError(ex, "Failed to sync sale cheques from legacy Access DB");
        }

        return createdPairs;
    }

    /// <summary>
    /// Queries the legacy Access DB SalesTrans table for sale cheques
    /// that haven't been synced yet (Sent=0).
    /// </summary>
    private static async Task<List<LegacySyncChequeDto>> ReadLegacySaleChequesAsync(
        string accessConnectionString)
    {
        // Dapper maps columns to LegacySyncChequeDto properties by name, so each alias must match
        // a property. Cliente lands in CustomerNo, Fac in FactNo, and CodOpera in CC.
        const string sql = @"
            SELECT Fac AS FactNo, Fec, Cliente AS CustomerNo, Producto,
                   Ticket, IdCliente, Cantidad, Borrado, EnvioContab,
                   FRecEnvio, HRecEnvio, IdBascula, FormaPago, PunteosTransp,
                   Total, HumedadR, IDNo, SiNo, LoginRegistro,
                   PlacaVehic, PlacaRemol, CodOpera AS CC
            FROM SalesTrans
            WHERE Sent = 0 OR Sent IS NULL";

        using var conn = new MySqlConnection(accessConnectionString);
        await conn.OpenAsync();

        return (await conn.QueryAsync<LegacySyncChequeDto>(sql, commandType: CommandType.Text)).ToList();
    }

    /// <summary>
    /// Marks legacy SalesTrans records as synced (Sent=1) for the given FactNo list.
    /// </summary>
    private async Task MarkLegacyChequesAsSyncedAsync(string connectionString,
        IEnumerable<int> factNos)
    {
        const string sql = "UPDATE SalesTrans SET Sent = 1 WHERE Fac = @FactNo";

        using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync();

        foreach (var factNo in factNos)
        {
            await conn.ExecuteAsync(sql, new { FactNo = factNo });
        }

        // Count() enumerates factNos a second time.
        _logger.LogInformation("Marked {Count} legacy cheques as synced (Sent=1)", factNos.Count());
    }

    /// <summary>
    /// Builds a Dictionary mapping legacy operation area codes (FacturaTransactions.CC)
    /// to QUANOBEX_Trading BusinessUnit IDs. Called once per sync cycle instead of once per
    /// cheque.
    /// </summary>
    private async Task<Dictionary<string, int>> BuildBusinessUnitMapAsync()
    {
        var buMap = new Dictionary<string, int>();

        var operationCodes = await _db.OperationAreaCodes.ToListAsync();

        foreach (var oaCode in operationCodes)
        {
            int? myBusinessUnitId = null;

            // Current SIP contract: company code "02" maps to the default business company.
            if (oaCode.CommerciCompanyCode == "02")
            {
                myBusinessUnitId = await _db.Companies
                    .Where(c => !c.IsDeleted && c.IdentificationNumber == "3091224644")
                    .Select(c => (int?)c.BusinessUnitId)
                    .FirstOrDefaultAsync();
            }

            // Fallback: first active company
            if (myBusinessUnitId == null)
            {
                var company = await _db.Companies
                    .Where(c => !c.IsDeleted)
                    .OrderBy(c => c.Id)
                    .FirstOrDefaultAsync();

                if (company != null) myBusinessUnitId = company.BusinessUnitId;
            }

            // A code is left out only when no active company exists at all. Cheques with that code
            // then use the DEFAULT entry, and are skipped only if it is missing too.
            if (myBusinessUnitId.HasValue)
                buMap[oaCode.LegacyCode] = myBusinessUnitId.Value;
        }

        // Configured legacy code "6" takes precedence. Legacy AA is retained only
        // as a compatibility fallback until both ERP codes are resolved.
        if (await BPlusConfirmationMapping.ResolveBusinessUnitIdAsync(_db) is { } defaultBusinessUnitId)
            buMap["DEFAULT"] = defaultBusinessUnitId;
        else
            _logger.LogWarning(
                "No default B+ calidad/tipo VENTAS catalog detail available (neither {CV}/VENTAS nor {Legacy}/AA)",
                BPlusConfirmationMapping.DefaultCatalogValue,
                BPlusConfirmationMapping.LegacyDefaultCatalogValue);

        _logger.LogInformation("Built business unit map: {Count} operation area codes", buMap.Count);
        return buMap;
    }

    // ═════════════════════════════════════════════════════════════════
    // Phase 2: B+ Accounting Confirmation (CxCobrar FacturaCierre=0)
    // ═════════════════════════════════════════════════════════════════

    /// <summary>
    /// Checks B+ CxCobrar for cheques whose FacturaCierre has moved to 0
    /// (accounting has packaged them).
    ///
    /// Week-scoped to prevent unbounded payload growth.
    /// For each confirmed cheque, saves the dual code to WasabyTicketTransactionId
    /// and advances TransmissionStatus → AccountingConfirmed.
    /// </summary>
    private async Task SyncBPlusConfirmationsAsync(SyncResultDto result, DateTime now, CancellationToken ct)
    {
        try
        {
            // Compute the Monday-Sunday week for B+ query scoping
            var mondayStart = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
            // This is a date at midnight, not the end of Sunday. It is passed to the B+ client as
            // the upper bound as it stands.
            var sundayEnd = mondayStart.AddDays(6);

            // Our local pending cheques — status is AwaitingTransaction (we set independent
            // TransmissionStatus.AccountingConfirmed only after B+ confirms FacturaCierre=0)
            var pendingTransactions = await _db.FinancialTransactions
                .Where(t => t.TransmissionStatus == TransmissionStatus.AwaitingTransaction &&
                            !t.IsDeleted)
                .Select(t => new { t.Id, t.LegacyFactNo, t.CustomerNo, t.LegacyDate, t.ProductBarcode })
                .ToListAsync(ct);

            if (pendingTransactions.Count == 0) return;

            // Group by business date — the same cheque number can exist in multiple weeks
            var pendingByDate = pendingTransactions.GroupBy(t => t.LegacyDate.Date).ToList();

            foreach (var dateGroup in pendingByDate)
            {
                var targetDate = dateGroup.Key;
                // ToDictionary throws if two pending rows share a LegacyFactNo on the same date.
                // That exception is caught below and ends the whole confirmation phase for this
                // cycle.
                var pendingByLegacyNo = dateGroup.ToDictionary(t => t.LegacyFactNo);

                _logger.LogInformation(
                    "Checking B+ accounting confirmation for {Count} cheque(s) on {Date:yyyy-MM-dd}...",
                    pendingByLegacyNo.Count, targetDate);

                // Query B+ for this date, scoped to the Monday-Sunday week.
                // Week scoping prevents unbounded payload growth.
                var confirmedInBPlus = (await _receivablesClient.GetConfirmedByCheckNumberAsync(
                    pendingByLegacyNo.Keys, targetDate, mondayStart, sundayEnd, ct)).ToDictionary(
                    confirmation => confirmation.LegacyCheckNo,
                    confirmation => confirmation.DocumentId);

                // Nothing is updated for a date when B+ returns no confirmations.
                if (confirmedInBPlus.Count == 0) continue;

                foreach (var (_, sip) in pendingByLegacyNo)
                {
                    if (!confirmedInBPlus.TryGetValue(sip.LegacyFactNo, out var documentId)) continue;

                    // Advance to independent AccountingConfirmed. B+ FacturaCierre is the
                    // durable accounting signal; this never rewinds our retry/workflow state.
                    await _db.FinancialTransactions
                        .Where(t => t.Id == sip.Id)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(t => t.TransmissionStatus, TransmissionStatus.AccountingConfirmed)
                            .SetProperty(t => t.WasabyTicketTransactionId, documentId)
                            .SetProperty(t => t.UpdatedAt, DateTime.UtcNow)
                            .SetProperty(t => t.UpdatedBy, Guid.Empty), ct);

                    result.ConfirmedByBPlusCount++;

                    _logger.LogInformation(
                        "Sale cheque #{FactNo} on {Date:yyyy-MM-dd} confirmed by B+ accounting → AccountingConfirmed (Cheque={Cheque}, Doc={Doc})",
                        sip.LegacyFactNo, targetDate, sip.LegacyFactNo, documentId);
                }
            }

            _logger.LogInformation(
                "B+ confirmation sync complete: {Count} cheque(s) confirmed",
                result.ConfirmedByBPlusCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed during B+ confirmation sync (non-critical)");
        }
    }

    // ═══════════════════════════════════════════════════════════════════
    // Legacy Sale Cheque DTOs — pulled from MySQL SalesTrans
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>
    /// DTO for a sale cheque from the legacy MySQL SalesTrans table.
    /// </summary>
    internal sealed class LegacySyncChequeDto
    {
        public int FactNo { get; init; }
        public DateTime Fec { get; init; }
        public int? CustomerNo { get; init; }
        public string? Producto { get; init; }
        public bool Ticket { get; init; }
        public int? IdCliente { get; init; }
        /// <summary>
        /// Declared as double, so the clamp above converts it to ContainerUnits.
        /// </summary>
        public double Cantidad { get; init; }
        public bool Borrado { get; init; }
        public int? EnviaContab { get; init; }
        public DateTime? FRecEnvio { get; init; }
        public int? HRecEnvio { get; init; }
        public string? IdBascula { get; init; }
        public int? FormaPago { get; init; }
        public int? PunteosTransp { get; init; }
        public decimal Total { get; init; }
        public double HumedadR { get; init; }
        public int? IDNo { get; init; }
        public int? SiNo { get; init; }
        public string? LoginRegistro { get; init; }
        public string? PlacaVehic { get; init; }
        public string? PlacaRemol { get; init; }
        public string? CC { get; init; }
    }
}
