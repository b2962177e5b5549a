/*
 * States of a cheque, numbered explicitly from 1 to 8.
 */
namespace Quanobex.Trading.Core.Enums;

public enum ChequeStatus
{
    Available = 1,
    Registered = 2,
    InProgress = 3,
    Passed = 4,
    Bounced = 5,
    Endorsed = 6,
    Returned = 7,
    Delivered = 8
}
