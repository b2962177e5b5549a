/*
 * Draft freight payment request for a driver, listing shipper source ids, with an optional bank
 * account.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;
public class CreateFreightPaymentDraftDto
{
    public int DriverId { get; set; }
    public int? BankAccountId { get; set; }
    public List<int> ShipperSourceIds { get; set; } = new();
}
