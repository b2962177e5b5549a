namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// نسل قدیم: b2b_TransactionSimple.Status
/// Standalone: Failed/Pending اضافه شد به جای "نتیجه کارگزار" (string)
/// </summary>
public enum PaymentStatus
{
    /// <summary>
    /// Pending and Failed were added so results can be stored as values rather than as text.
    /// </summary>
    Pending = 1,
    Success = 2,
    Failed  = 3
}
