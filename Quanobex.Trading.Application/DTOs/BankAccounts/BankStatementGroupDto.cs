/*
 * Shape of one bank statement row. It can hold its sub-transactions as BankStatementItemDto
 * entries, plus its reconciliation state and a reconcile item Uid.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quanobex.Trading.Application.DTOs.BankAccounts;

/// <summary>
/// مدل وریژن ترید-پایه برای انتقال اطلاعات بانکی و کارت‌های کشیده شده.
/// </summary>
public class BankStatementGroupDto
{
    public string Uid { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAt and TransactionDate are strings, so they carry already formatted text rather than
    /// DateTime values.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;

    public string TransactionDate { get; set; } = string.Empty;
    public string TransactionType { get; set; } = string.Empty;

    public decimal Balance { get; set; }

    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a new row counts as a summary unless it is set to false.
    /// </summary>
    public bool IsSummary { get; set; } = true;

    public bool IsReconciled { get; set; }
    public string? ReconcileItemUid { get; set; }


    public List<BankStatementItemDto>? SubTransactions { get; set; }

    [JsonIgnore] // سبک‌سازی پاسخ نهایی
    public List<object> LightItems { get; set; } = new();
}
