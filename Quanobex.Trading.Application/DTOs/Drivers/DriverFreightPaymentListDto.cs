/*
 * List row for a driver's freight payment request, with the driver's identity, optional bank text
 * and a flag for attached documents.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;

public class DriverFreightPaymentListDto
{
    public int Id { get; set; }
    public string DocumentCode { get; set; } = string.Empty;
    public int DriverId { get; set; }
    public int PersonId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public int DriverLegacyId { get; set; }
    public string? BankInfo { get; set; }
    /// <summary>
    /// Status is a raw int here, not an enum.
    /// </summary>
    public int Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool HasDocuments { get; set; }
}
