/*
 * Explicit values 1 to 5, so a default zero matches no member.
 */
namespace Quanobex.Trading.Core.Enums;

public enum PricingMode
{
    Category=1,
    Range =2,
    Both =3,
    FormulaUnitAndTotalAmount = 4,
    Manual = 5
}
