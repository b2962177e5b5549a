/*
 * Pairs a required cargo item Id with nullable customer and target-invoice assignment fields.
 */
namespace Quanobex.Trading.Application.DTOs.Sales;

public class AssignedCargoItemDto
{
    public int CargoItemId { get; set; }
    public int? CustomerId { get; set; }

    public int? CustomerPersonId { get; set; }
    public string? TemporaryCustomerName { get; set; }
    public int? TargetInvoiceId { get; set; }
}
