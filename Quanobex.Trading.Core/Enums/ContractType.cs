namespace Quanobex.Trading.Core.Enums;

/// <summary>
/// نسل قدیم ENApp.Base.EnumData.TypeOfContract
/// </summary>
public enum ContractType
{
    /// <summary>
    /// Values 1 to 4 match the legacy contract codes.
    /// </summary>
    Purchase = 1,      // 1: خرید قطعی
    Consignment = 2,   // 2: بصورت امانی
    Partnership = 3,    // 3: بصورت مشارکت در فروش
    PricedConsignment = 4,   // 4: امانی با قیمت
    LocationTransfer = 5     // 5: filter code for cargo received by a location transfer
}
