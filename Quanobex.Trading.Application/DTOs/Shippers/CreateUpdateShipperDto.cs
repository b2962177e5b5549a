/*
 * Carries the fields for creating or updating a shipper. FullName and Mobile start empty, and the
 * rest are nullable, including DefaultContractType.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Shippers;

public class CreateUpdateShipperDto
{
    public string FullName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string? NationalCode { get; set; }
    public string? Address { get; set; }
    public ContractType? DefaultContractType { get; set; }
}
