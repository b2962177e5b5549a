/*
 * Approval request holding freight payment items, with a list that defaults to empty.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;

public class ApproveFreightPaymentDto
{
    public List<FreightPaymentItemDto> Items { get; set; } = new();
}
