/*
 * Request body that links a shipper source to a customer under a group.
 */
namespace Quanobex.Trading.Application.DTOs.Customers;

public class AssignCustomerShipperDto
{
    public int ShipperSourceId { get; set; }
    public int GroupId { get; set; } = 1; // پیش‌فرض گروه عادی
}
