/*
 * Holds one customer setting, ShowSourcesColumn, which starts true.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class CustomerSettingsDto
{
    // --- دیفالت‌های جستجو ---
    public bool ShowSourcesColumn { get; set; } = true;
}
