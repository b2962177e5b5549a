/*
 * Row describing one shipper source tied to a customer, with its group number.
 */
namespace Quanobex.Trading.Application.DTOs.Customers;

public class CustomerShipperDto
{
    public int SourceId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public int LegacyId { get; set; }
    public int GroupId { get; set; }
}
