/*
 * Carries nullable customer, person, temporary-name and target-invoice fields for assigning an
 * invoice item.
 */
namespace Quanobex.Trading.Application.DTOs.Sales;

public class AssignInvoiceItemDto
{
    public int? CustomerId { get; set; }

    public int? CustomerPersonId { get; set; }
    public string? TemporaryCustomerName { get; set; }
    public int? TargetInvoiceId { get; set; }
}
