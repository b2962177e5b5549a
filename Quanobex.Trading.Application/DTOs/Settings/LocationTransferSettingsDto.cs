/*
 * Holds location-transfer settings: DefaultVehicleTypeId starts null, and CodeDigits and
 * TemporaryListValidityHours start at 2 and 6.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class LocationTransferSettingsDto
{
    public int? DefaultVehicleTypeId { get; set; }
    public int CodeDigits { get; set; } = 2;
    public int TemporaryListValidityHours { get; set; } = 6;
}
