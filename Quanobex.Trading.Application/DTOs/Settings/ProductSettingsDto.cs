/*
 * Holds one product setting, ShowSingleSaleDefaultProduct, which starts false.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class ProductSettingsDto
{
    public bool ShowSingleSaleDefaultProduct { get; set; } = false;
}
