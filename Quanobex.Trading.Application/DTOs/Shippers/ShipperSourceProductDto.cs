/*
 * Shows one product row under a shipper source, carrying its Id, name and LegacyId.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Shippers;

public class ShipperSourceProductDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int ProductLegacyId { get; set; }
}
