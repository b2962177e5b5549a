namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// نسل قدیم ENApp.Base.EnumData.CashOrNonCash
/// </summary>
public enum AdvanceContractType
{
    /// <summary>
    /// The values match the legacy cash and non-cash codes.
    /// </summary>
    Cash = 1,          // 1: نقدی
    NonCash = 2        // 2: غیرنقدی
}
