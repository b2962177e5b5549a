namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// روش پرداخت — نسل قدیم: int ثابت ("1","2","3")
/// </summary>
public enum PaymentMethod
{
    /// <summary>
    /// Values match the legacy numeric codes "1", "2" and "3", and so on.
    /// </summary>
    Cash             = 1,  // نقدی
    Transfer         = 2,  // حواله
    Pos              = 3,  // قبض پوز
    Cheque           = 4,  // چک
    EndorsedCheque   = 5,  // چک معتبر ثالث
    /// <summary>
    /// A discount is recorded as a payment method.
    /// </summary>
    Discount         = 6,  // تخفیف از فروش
    GuaranteeCheque  = 7   // چک هنوز پاس نشده (چک ضمانت)
}
