/*
 * Field-only attribute carrying a whole number of days for a POS settlement delay.
 */
using System;

namespace Quanobex.Trading.Core.Enums
{
    [AttributeUsage(AttributeTargets.Field)]
    public class PosSettlementDelayAttribute : Attribute
    {
        public int Days { get; }
        public PosSettlementDelayAttribute(int days)
        {
            Days = days;
        }
    }
}
