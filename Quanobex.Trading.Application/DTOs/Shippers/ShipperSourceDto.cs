/*
 * Shows a shipper source's Id, title, optional area, LegacyId and freight payment flag.
 */
namespace Quanobex.Trading.Application.DTOs.Shippers;

public class ShipperSourceDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public decimal? Area { get; set; }
    public int LegacyId { get; set; }
    public bool AllowFreightPayment { get; set; }
}
