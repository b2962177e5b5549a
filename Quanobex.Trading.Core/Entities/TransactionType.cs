using System.Collections.Generic;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// انواع نقل و انتقال‌های مالی (NaghlVaEntegalMali)
/// </summary>
public class TransactionType : BaseEntity
{
    public string Title { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The base payment method that this transaction type maps to.
    /// </summary>
    public PaymentMethod BaseMethod { get; set; } // ارتباط به متد پایه سیستم

    /// <summary>
    /// Fee rules applied to this transaction type.
    /// </summary>
    public ICollection<BankTransactionFeeRule> FeeRules { get; set; } = new List<BankTransactionFeeRule>();
}
