/*
 * States of a vehicle on a dispatch, numbered 1 to 3.
 */
namespace Quanobex.Trading.Core.Enums;

public enum DispatchVehicleStatus
{
    Draft = 1,
    Loading = 2,
    Sent = 3
}
