namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// Contract states start at 1; a zero value is not a defined state.
/// </summary>
public enum AdvanceContractStatus
{
    Draft = 1,      // در حال ویرایش
    Signed = 2,     // مهر و امضا شده (آماده صدور حواله)
    Fulfilled = 3,  // تسویه و صدور کامل حواله (پایان کار)
    Canceled = 4    // باطل شده
}
