/*
 * Row describing one shipper source linked to a driver, including its freight payment permission.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;

public class DriverShipperDto
{
    public int SourceId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public int LegacyId { get; set; }
    public bool AllowFreightPayment { get; set; } // ✅ فیلد جدید
}
