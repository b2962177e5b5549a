/*
 * Holds the injected EF context, legacy connection factory and logger, and declares two
 * transaction shapes: a record struct with id, creation time, text date and debit/credit amounts,
 * and a mutable class that adds legacy, reconciled and aggregated-POS flags, a uid and aggregated
 * ids.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class BankStatementService : IBankStatementService
{
    private readonly TradingDbContext _dbContext;
    private readonly ILegacyConnectionFactory _legacyFactory;
    private readonly ILogger<BankStatementService> _logger;

    public BankStatementService(
        TradingDbContext dbContext,
        ILegacyConnectionFactory legacyFactory,
        ILogger<BankStatementService> logger)
    {
        _dbContext = dbContext;
        _legacyFactory = legacyFactory;
        _logger = logger;
    }

    /// <summary>
    /// As a record struct it is copied on assignment, and equality compares all five properties by
    /// value.
    /// </summary>
    public record struct RawLightTrx
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// This property has no initialiser, so it stays null unless assigned, unlike the strings
        /// in LightTrx.
        /// </summary>
        public string TransactionDate { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    public class LightTrx
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public bool IsLegacy { get; set; }
        public bool IsReconciled { get; set; }
        public bool IsAggregatedPos { get; set; }
        /// <summary>
        /// Uid, TransactionDate and AggregatedIds start as empty values, so none is null on a new
        /// instance.
        /// </summary>
        public string Uid { get; set; } = string.Empty;
        public string TransactionDate { get; set; } = string.Empty;
        public List<int> AggregatedIds { get; set; } = new List<int>();
    }
}
