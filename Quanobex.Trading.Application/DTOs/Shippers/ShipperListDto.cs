/*
 * Shows one shipper row in a list, pairing the shipper Id with its PersonId, LegacyId and
 * IsIncomplete flag. DefaultContractType stays null when it is unset.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Shippers;

public class ShipperListDto
{
    public int Id { get; set; }
    public int PersonId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string? NationalCode { get; set; }
    public string? Address { get; set; }
    public int LegacyId { get; set; }
    public bool IsIncomplete { get; set; }
    public ContractType? DefaultContractType { get; set; }
}
