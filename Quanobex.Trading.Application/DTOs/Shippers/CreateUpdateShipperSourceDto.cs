/*
 * Carries a shipper source's editable fields. Area is optional and AllowFreightPayment starts
 * true.
 */
namespace Quanobex.Trading.Application.DTOs.Shippers;

public class CreateUpdateShipperSourceDto
{
    public string Title { get; set; } = string.Empty;
    public decimal? Area { get; set; }
    public int LegacyId { get; set; }
    public bool AllowFreightPayment { get; set; } = true;
}
