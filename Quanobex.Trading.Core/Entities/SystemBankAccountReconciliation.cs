using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// تطبیق حساب بانکی سیستم با تراکنش‌های مالی
/// </summary>
public class SystemBankAccountReconciliation : BaseEntity
{
    /// <summary>
    /// Links a system bank account entry to a financial transaction.
    /// </summary>
    public int SystemBankAccountId { get; set; }
    public SystemBankAccount SystemBankAccount { get; set; } = null!;

    // سازگاری نسل قدیم
    public int? LegacyPardarId { get; set; }

    /// <summary>
    /// Null when the entry is not yet matched to a transaction.
    /// </summary>
    public int? FinancialTransactionId { get; set; }
    public FinancialTransaction? FinancialTransaction { get; set; }
}
