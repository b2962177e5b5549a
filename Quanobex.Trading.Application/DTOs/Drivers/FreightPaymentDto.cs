/*
 * Full view of a freight payment request, covering driver identity, optional bank account, numeric
 * status, attached document URLs and its shipper line items.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Drivers;

public class FreightPaymentDto
{
    public int Id { get; set; }
    public string DocumentCode { get; set; } = string.Empty;
    public int DriverId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public int PersonId { get; set; }
    public int DriverLegacyId { get; set; }

    public int? BankAccountId { get; set; }
    /// <summary>
    /// Status is a raw int, not an enum.
    /// </summary>
    public int Status { get; set; }
    public List<string> DocumentUrls { get; set; } = new();
    public List<FreightPaymentItemDto> Items { get; set; } = new();
}
