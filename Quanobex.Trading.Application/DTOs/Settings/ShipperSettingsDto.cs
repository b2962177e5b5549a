/*
 * Holds one shipper setting, ShowSourcesColumn, which starts true.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class ShipperSettingsDto
{
    // --- دیفالت‌های جستجو ---
    public bool ShowSourcesColumn { get; set; } = true;
}
