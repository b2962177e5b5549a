/*
 * Filter for one customer's shipper sources: CustomerId is non-nullable, while group, legacy id
 * and term may stay null.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Customers;

public class CustomerShipperFilterDto : BaseFilterDto
{
    public int CustomerId { get; set; }
    public int? GroupId { get; set; }
    public int? LegacyId { get; set; }
    public string? Term { get; set; }
}
