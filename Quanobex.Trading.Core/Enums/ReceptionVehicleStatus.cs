/*
 * Vehicle reception states, 1 to 3; a default zero matches none.
 */
namespace Quanobex.Trading.Core.Enums;

public enum ReceptionVehicleStatus
{
    NotArrived = 1,

    Unloading = 2,

    Registered = 3
}
