/*
 * Holds warehouse inbound settings: CodeDigits starts at 2 and EnableLegacySync starts true.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class WarehouseInboundSettingsDto
{
    public int CodeDigits { get; set; } = 2;
    public bool EnableLegacySync { get; set; } = true;
}
