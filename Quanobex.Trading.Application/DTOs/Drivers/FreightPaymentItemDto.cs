/*
 * One shipper line in a freight payment. It keeps the requested amount separate from the approved
 * amount and adds the shipper's payment permission.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;

public class FreightPaymentItemDto
{
    public int Id { get; set; }
    public int ShipperSourceId { get; set; }
    public string ShipperSourceName { get; set; } = string.Empty;
    public decimal RequestedAmount { get; set; }
    public decimal ApprovedAmount { get; set; }
    public bool AllowFreightPayment { get; set; }
}
