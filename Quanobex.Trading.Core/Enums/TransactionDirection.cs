namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// نسل قدیم: b2b_TransactionSimple.TransactionType
/// </summary>
public enum TransactionDirection
{
    /// <summary>
    /// Values 1 to 3 match the legacy transaction type codes.
    /// </summary>
    Receipt = 1,       // 1 → واریز به حساب سیستم (Receptionist2.cs)
    Payment = 2,     // 2 → برداشت تضمینی 50k (Payment2.cs)
    InternalTransfer = 3      // 3 → چک واگذار شده به غیر (Tavan2.cs)
}
