/*
 * States of a cargo reception, numbered explicitly from 1 to 3.
 */
namespace Quanobex.Trading.Core.Enums;

public enum CargoReceptionStatus
{
    Draft = 1,

    Finalized = 2,

    Canceled = 3
}
