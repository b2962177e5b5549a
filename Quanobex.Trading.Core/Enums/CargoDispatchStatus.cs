/*
 * States of a cargo dispatch, numbered explicitly from 1 to 4.
 */
namespace Quanobex.Trading.Core.Enums;

public enum CargoDispatchStatus
{
    Draft = 1,

    Finalized = 2,

    Canceled = 3,

    Loading = 4
}
